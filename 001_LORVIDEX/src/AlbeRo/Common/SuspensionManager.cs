using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Common
{
    /// <summary>
    /// Keeps the session state of the registered frames (their navigation stacks and
    /// <see cref="SessionState"/>) across a termination: SaveAsync writes it to LocalState,
    /// RestoreAsync reads it back into the frames when the app is launched again.
    /// </summary>
    internal static class SuspensionManager
    {
        private const string SessionStateFilename = "_sessionState.xml";
        private const string FrameKeyProperty = "_FrameSessionStateKey";
        private const string NavigationStateKey = "Navigation";

        private static Dictionary<string, object> sSessionState = new Dictionary<string, object>();
        private static readonly List<WeakReference<Frame>> sRegisteredFrames = new List<WeakReference<Frame>>();

        /// <summary>Types kept in <see cref="SessionState"/> beyond the primitives.</summary>
        public static List<Type> KnownTypes { get; } = new List<Type>();

        /// <summary>The state of the whole session, kept across a termination.</summary>
        public static Dictionary<string, object> SessionState
        {
            get { return sSessionState; }
        }

        /// <summary>Registers a frame whose navigation state is saved under <paramref name="sessionStateKey"/>.</summary>
        public static void RegisterFrame(Frame frame, string sessionStateKey)
        {
            if (frame.GetValue(FrameSessionStateKeyProperty) != null)
            {
                throw new InvalidOperationException("Frames can only be registered to one session state key");
            }
            if (sSessionState.ContainsKey(sessionStateKey) && !(sSessionState[sessionStateKey] is Dictionary<string, object>))
            {
                throw new InvalidOperationException("Session state key is already in use");
            }
            frame.SetValue(FrameSessionStateKeyProperty, sessionStateKey);
            sRegisteredFrames.Add(new WeakReference<Frame>(frame));
            RestoreFrameNavigationState(frame);
        }

        /// <summary>Saves every registered frame's navigation state and the session state.</summary>
        public static async Task SaveAsync()
        {
            try
            {
                foreach (WeakReference<Frame> weakFrame in sRegisteredFrames)
                {
                    if (weakFrame.TryGetTarget(out Frame frame))
                    {
                        FrameState(frame)[NavigationStateKey] = frame.GetNavigationState();
                    }
                }

                var stream = new MemoryStream();
                new DataContractSerializer(typeof(Dictionary<string, object>), KnownTypes).WriteObject(stream, sSessionState);
                StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(SessionStateFilename, CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteBytesAsync(file, stream.ToArray());
            }
            catch (Exception e)
            {
                throw new SuspensionManagerException(e);
            }
        }

        /// <summary>Reads the saved session state and restores the registered frames' navigation.</summary>
        public static async Task RestoreAsync()
        {
            sSessionState = new Dictionary<string, object>();
            try
            {
                StorageFile file = await ApplicationData.Current.LocalFolder.GetFileAsync(SessionStateFilename);
                using (Stream stream = await file.OpenStreamForReadAsync())
                {
                    sSessionState = (Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>), KnownTypes).ReadObject(stream);
                }

                foreach (WeakReference<Frame> weakFrame in sRegisteredFrames)
                {
                    if (weakFrame.TryGetTarget(out Frame frame))
                    {
                        frame.ClearValue(FrameSessionStateProperty);
                        RestoreFrameNavigationState(frame);
                    }
                }
            }
            catch (Exception e)
            {
                throw new SuspensionManagerException(e);
            }
        }

        private static readonly Windows.UI.Xaml.DependencyProperty FrameSessionStateKeyProperty =
            Windows.UI.Xaml.DependencyProperty.RegisterAttached(FrameKeyProperty, typeof(string), typeof(SuspensionManager), null);

        private static readonly Windows.UI.Xaml.DependencyProperty FrameSessionStateProperty =
            Windows.UI.Xaml.DependencyProperty.RegisterAttached("_FrameSessionState", typeof(Dictionary<string, object>), typeof(SuspensionManager), null);

        /// <summary>The session state of one registered frame.</summary>
        public static Dictionary<string, object> FrameState(Frame frame)
        {
            var frameState = (Dictionary<string, object>)frame.GetValue(FrameSessionStateProperty);
            if (frameState == null)
            {
                var frameSessionKey = (string)frame.GetValue(FrameSessionStateKeyProperty);
                if (frameSessionKey != null)
                {
                    if (!sSessionState.ContainsKey(frameSessionKey))
                    {
                        sSessionState[frameSessionKey] = new Dictionary<string, object>();
                    }
                    frameState = (Dictionary<string, object>)sSessionState[frameSessionKey];
                }
                else
                {
                    frameState = new Dictionary<string, object>();
                }
                frame.SetValue(FrameSessionStateProperty, frameState);
            }
            return frameState;
        }

        private static void RestoreFrameNavigationState(Frame frame)
        {
            Dictionary<string, object> frameState = FrameState(frame);
            if (frameState.ContainsKey(NavigationStateKey))
            {
                frame.SetNavigationState((string)frameState[NavigationStateKey]);
            }
        }
    }

    /// <summary>Saving or restoring the session state failed.</summary>
    public class SuspensionManagerException : Exception
    {
        public SuspensionManagerException()
        {
        }

        public SuspensionManagerException(Exception e)
            : base("SuspensionManager failed", e)
        {
        }
    }
}
