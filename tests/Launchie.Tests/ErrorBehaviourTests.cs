/*
 * Checks ErrorBehaviour against the UnityEngine stub's in-memory scene, sending its messages by
 * reflection as the engine would and capturing console output, because the stub's GUI.Label prints
 * there. After Start, only the camera's GameObject and the error's own object remain, and the
 * camera keeps just its GUILayer. OnGUI then shows the exception's message, and prints nothing
 * once ex is null.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Launchie.Tests
{
    public class ErrorBehaviourTests
    {
        // Calls one of the component's messages, as the engine does.
        private static string Send(ErrorBehaviour error, string message)
        {
            StringWriter output = new StringWriter();
            TextWriter previous = Console.Out;
            // The finally block restores the previous writer, so a message that throws does not
            // leave later test output captured.
            Console.SetOut(output);
            try
            {
                typeof(ErrorBehaviour).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(error, null);
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void Start_ClearsTheSceneAndOnGUI_DrawsTheError()
        {
            GameObject cameraObject = new GameObject("Main Camera");
            Component camera = cameraObject.AddComponent(typeof(Camera));
            Component layer = cameraObject.AddComponent(typeof(GUILayer));
            Component cameraScript = cameraObject.AddComponent(typeof(MonoBehaviour));
            GameObject other = new GameObject("Other");
            other.AddComponent(typeof(MonoBehaviour));
            GameObject errorObject = new GameObject("Error");
            ErrorBehaviour error = (ErrorBehaviour)errorObject.AddComponent(typeof(ErrorBehaviour));
            error.ex = new InvalidOperationException("broken patch");

            Send(error, "Start");

            // Other and its MonoBehaviour are gone, while the camera and error objects remain in
            // the order they were created.
            Assert.Equal(new UnityEngine.Object[] { cameraObject, errorObject }, UnityEngine.Object.FindSceneObjectsOfType(typeof(GameObject)));
            Assert.Equal(new Component[] { layer }, layer.GetComponents(typeof(Component)));
            Assert.True(error);
            Assert.Contains("broken patch", Send(error, "OnGUI"));

            error.ex = null;
            Assert.Equal("", Send(error, "OnGUI"));
        }
    }
}
