// Stand-in host part: Unity's player loop (frames: Start, Update, coroutines, LateUpdate, OnGUI,
// end-of-frame coroutines), key presses, and a reset between runs; written for this project.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>Runs frames of the stand-in engine, as Unity's player loop does.</summary>
    public static class Frames
    {
        /// <summary>The fixed step Time advances per frame.</summary>
        public const float DeltaTime = 0.05f;

        /// <summary>
        /// One frame: Time advances; the keys queued by Press go down; each live behaviour
        /// (enabled, active in the hierarchy; ordered by [DefaultExecutionOrder], then creation)
        /// gets Start (once) and Update; coroutines waiting on null resume; LateUpdate; the IMGUI
        /// pass with OnGUI; coroutines waiting for the end of the frame resume; the keys go up.
        /// An exception in one behaviour is printed (as Unity logs it) and the frame goes on.
        /// </summary>
        public static void Step()
        {
            try
            {
                UnityEngine.Time.Advance(DeltaTime);
                Input.BeginFrame();
                List<MonoBehaviour> behaviours = LiveBehaviours();

                foreach (MonoBehaviour b in behaviours)
                {
                    if (!b.isActiveAndEnabled)
                    {
                        continue;
                    }
                    if (!b.StartSent)
                    {
                        b.StartSent = true;
                        Messages.Send(b, "Start");
                        if (!b.isActiveAndEnabled)
                        {
                            continue;
                        }
                    }
                    Messages.Send(b, "Update");
                }

                CoroutineRunner.ResumeAfterUpdate();

                foreach (MonoBehaviour b in behaviours)
                {
                    if (b.StartSent && b.isActiveAndEnabled)
                    {
                        Messages.Send(b, "LateUpdate");
                    }
                }

                ImGuiPass.Begin();
                try
                {
                    foreach (MonoBehaviour b in behaviours)
                    {
                        if (b.StartSent && b.isActiveAndEnabled)
                        {
                            Messages.Send(b, "OnGUI");
                        }
                    }
                }
                finally
                {
                    ImGuiPass.End();
                }

                CoroutineRunner.ResumeEndOfFrame();
            }
            finally
            {
                Input.EndFrame();
            }
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        /// <summary>Runs ceil(seconds / DeltaTime) frames.</summary>
        public static void Wait(float seconds)
        {
            // The small allowance keeps 1 s at 20 frames despite float rounding of 1 / 0.05.
            Run((int)Math.Ceiling(seconds / DeltaTime - 1e-4));
        }

        /// <summary>The key is down (Input.GetKeyDown true) during the next Step only.</summary>
        public static void Press(KeyCode key)
        {
            Input.Queue(key);
        }

        /// <summary>
        /// Destroys every live GameObject (OnDestroy runs), stops coroutines, clears queued keys
        /// and the engine's static state (Cursor, batch mode). Time never moves back.
        /// </summary>
        public static void Reset()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in GameObject.LiveObjects)
            {
                if (go.transform.ParentRaw == null)
                {
                    roots.Add(go);
                }
            }
            foreach (GameObject go in roots)
            {
                UnityEngine.Object.Destroy(go);
            }
            // Anything an OnDestroy made meanwhile goes as well.
            for (int guard = 0; GameObject.LiveObjects.Count > 0 && guard < 10000; guard++)
            {
                UnityEngine.Object.Destroy(GameObject.LiveObjects[0]);
            }
            CoroutineRunner.Clear();
            Input.Reset();
            Cursor.Reset();
            Application.isBatchMode = false;
        }

        /// <summary>The live MonoBehaviours, by execution order, then creation.</summary>
        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.LiveObjects)
            {
                foreach (Component c in go.Components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        list.Add(mb);
                    }
                }
            }
            // List.Sort is not stable, so ties fall back to the creation order (instance ids).
            list.Sort((a, b) =>
            {
                int byOrder = Messages.ExecutionOrder(a.GetType()).CompareTo(Messages.ExecutionOrder(b.GetType()));
                return byOrder != 0 ? byOrder : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });
            return list;
        }
    }
}
