/*
 * Declares OnProgress, a void callback type that takes one double progress value.
 */
namespace Launchie
{
    public delegate void OnProgress(double progress);
}
