// A short launcher: the caller's part, and the engine's part that a Unity launcher leaves to Unity.
using System;
using System.Reflection;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        // Arguments: <versions url> <current version>
        public static void Main(string[] args)
        {
            // Debug mode (true) also logs a failure to crafty_error.txt in the current folder, as
            // UpdateTests checks. Building a Launchie also deletes any __patch folder and
            // updater.jar left there.
            Launchie.Launchie launchie = new Launchie.Launchie(args[0], args[1], true);

            // Progress arrives as a double percentage, and the "0" format rounds it, so 42.6
            // prints as 43%.
            launchie.setOnProgress(progress => Console.WriteLine(progress.ToString("0") + "%"));
            launchie.setOnTimeout(() => Console.WriteLine("Timed out"));
            launchie.setOnError(ShowError);

            // Check gives 1 when a newer version is listed, 0 when none is, and -1 on a failure or
            // timeout. The -1 case matches neither branch below, so nothing more is printed here.
            int available = launchie.Check();

            if (available == 1)
            {
                Console.WriteLine("Version " + launchie.getAvailableVersion() + " is available");
                Console.WriteLine(launchie.DownloadReleaseNotes());
                Console.WriteLine("Size: " + launchie.getSize() + " bytes");

                // The order matters: Download saves __patch/0/patch.zip, Extract unpacks it there
                // and deletes the zip, and Finish writes updater.jar.
                launchie.Download();
                launchie.Extract();
                launchie.Finish();
            }
            else if (available == 0)
            {
                Console.WriteLine("The launcher is up to date");
            }
        }

        // Shows the exception through ErrorBehaviour, as Unity would: Start once, then OnGUI
        private static void ShowError(Exception ex)
        {
            GameObject camera = new GameObject("Main Camera");
            camera.AddComponent(typeof(Camera));
            camera.AddComponent(typeof(GUILayer));

            // ErrorBehaviour's Start keeps this camera object with only its GUILayer, plus the
            // Error object, and clears the rest of the scene, as ErrorBehaviourTests checks.
            Launchie.ErrorBehaviour error = (Launchie.ErrorBehaviour)new GameObject("Error").AddComponent(typeof(Launchie.ErrorBehaviour));
            error.ex = ex;

            foreach (string message in new string[] { "Start", "OnGUI" })
            {
                // Looking up non-public instance methods reaches the component's messages, and the
                // array sends Start before OnGUI.
                typeof(Launchie.ErrorBehaviour).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(error, null);
            }

            Environment.Exit(1);
        }
    }
}
