/*
 * Turns the scene into a full-screen error display. On Start it clears the scene down to this
 * behaviour, objects holding a Camera and the main camera's GUILayer. Each OnGUI pass then draws
 * the stored exception centred over the whole screen. The caller must set ex; while it is null,
 * nothing is drawn.
 */
namespace Launchie
{
    using System;
    using UnityEngine;

    public class ErrorBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Exception to show; while null, OnGUI draws nothing.
        /// </summary>
        public Exception ex;

        public ErrorBehaviour()
        {
            this.ex = null;
        }

        private void OnGUI()
        {
            if (this.ex != null)
            {
                GUI.skin.label.alignment = TextAnchor.MiddleCenter;
                // Falls back to the type name so an empty ToString still shows text.
                if (this.ex.ToString().Length != 0)
                {
                    GUI.Label(new Rect(0f, 0f, Screen.width, Screen.height), this.ex.ToString());
                }
                else
                {
                    GUI.Label(new Rect(0f, 0f, Screen.width, Screen.height), this.ex.GetType().ToString());
                }
            }
        }

        private void Start()
        {
            foreach (GameObject sceneObject in UnityEngine.Object.FindSceneObjectsOfType(typeof(GameObject)))
            {
                // Each DestroyImmediate is wrapped so one failing object cannot stop the sweep.
                try
                {
                    // Objects with a Camera survive so something can still render the label.
                    if (!this.gameObject.Equals(sceneObject) && !sceneObject.GetComponent(typeof(Camera)))
                    {
                        UnityEngine.Object.DestroyImmediate(sceneObject);
                    }
                }
                catch
                {
                }
            }
            foreach (UnityEngine.Object script in UnityEngine.Object.FindSceneObjectsOfType(typeof(MonoBehaviour)))
            {
                try
                {
                    if (!(script is ErrorBehaviour))
                    {
                        UnityEngine.Object.DestroyImmediate(script);
                    }
                }
                catch
                {
                }
            }
            foreach (UnityEngine.Component component in Camera.main.GetComponents(typeof(Component)))
            {
                try
                {
                    if (!(component is GUILayer))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
