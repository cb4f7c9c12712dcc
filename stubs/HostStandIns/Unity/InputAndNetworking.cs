// Stand-in for UnityEngine.InputSystem (the Input System package's keyboard) and
// UnityEngine.Networking.UnityWebRequest, so the mod's code runs without the Unity engine.
// Keys are pressed by the runner (Keyboard.PressForOneFrame); web requests never leave the process.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        /// <summary>
        /// This is only some of Unity's Key values. After Tab the numbers differ from Unity's enum,
        /// which has other keys in between, so a key cast to or stored as an int does not match the
        /// engine.
        /// </summary>
        None, Space, Enter, Tab, Escape, Backspace, LeftShift, LeftCtrl, LeftAlt, UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public partial class InputDevice { }

    public partial class Keyboard : InputDevice
    {
        private static readonly HashSet<Key> s_PressedThisFrame = new();
        private static readonly Dictionary<Key, KeyControl> s_Controls = new();
        public static Keyboard current { get; } = new Keyboard();

        // Runner hooks: a key pressed now reads wasPressedThisFrame during the next Tick only.
        public static void PressForOneFrame(Key key) => s_PressedThisFrame.Add(key);
        internal static void EndFrame() => s_PressedThisFrame.Clear();
        internal static bool WasPressed(Key k) => s_PressedThisFrame.Contains(k);

        public KeyControl this[Key key] { get { if (!s_Controls.TryGetValue(key, out var c)) s_Controls[key] = c = new KeyControl(key); return c; } }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl f9Key => this[Key.F9];
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class InputControl
    {
        public string name { get; protected set; } = "";
    }

    public partial class ButtonControl : InputControl
    {
        public virtual bool isPressed => false;
        public virtual bool wasPressedThisFrame => false;
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        public KeyControl(Key key) { keyCode = key; name = key.ToString().ToLowerInvariant(); }
        /// <summary>
        /// Unity reports isPressed for as long as a key is held. Here it is true only until the
        /// next EndFrame after PressForOneFrame, the same as wasPressedThisFrame, so a held key
        /// cannot be simulated.
        /// </summary>
        public override bool isPressed => Keyboard.WasPressed(keyCode);
        public override bool wasPressedThisFrame => Keyboard.WasPressed(keyCode);
    }
}

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : Il2CppSystem.Object, IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class UploadHandler : Il2CppSystem.Object, IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public partial class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    // No request leaves the process: SendWebRequest records it and completes it at once, with the
    // body the StandInResponder gives, or as a connection error when there is none.
    public partial class UnityWebRequest : Il2CppSystem.Object, IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        // Every request the game tried to send, in order ("SENT GET url" or "ABORTED GET url").
        public static readonly List<string> StandInLog = new();
        public static event Action<UnityWebRequest> StandInSent;
        // Returns the response body for a sent request, or null for "no answer".
        public static Func<UnityWebRequest, string> StandInResponder;

        private readonly Dictionary<string, string> m_Headers = new();
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool isDone { get; private set; }
        public bool wasSent { get; private set; }
        public bool wasAborted { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;
        public string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out var v) ? v : null;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            if (wasAborted)
            {
                StandInLog.Add($"ABORTED {method} {url}");
            }
            else
            {
                wasSent = true;
                StandInLog.Add($"SENT {method} {url}");
                StandInSent?.Invoke(this);
                string body = StandInResponder?.Invoke(this);
                downloadHandler ??= new DownloadHandlerBuffer();
                if (body != null)
                {
                    responseCode = 200; result = Result.Success;
                    downloadHandler.data = Encoding.UTF8.GetBytes(body);
                }
                else { result = Result.ConnectionError; error = "Cannot resolve destination host"; }
                downloadHandler.isDone = true;
                isDone = true;
            }
            op.Complete();
            return op;
        }

        public void Abort()
        {
            if (isDone) return;
            wasAborted = true; isDone = true;
            result = Result.ConnectionError; error = "Request aborted";
        }

        public void Dispose() { }
    }
}
