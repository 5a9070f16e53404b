// Stand-in for the platform's native file picker (not part of Unity): it answers at once with the path in the
// environment variable NODEGRAM_PICK_FILE, or with null (the user cancelled) when that is unset or empty.
using System;

namespace UnityEngine
{
    public static class FilePicker
    {
        public static void PickFile(Action<string> onPicked)
        {
            string path = Environment.GetEnvironmentVariable("NODEGRAM_PICK_FILE");
            onPicked(string.IsNullOrEmpty(path) ? null : path);
        }
    }
}
