// Stand-in for the COM interop assembly of the Windows Script Host Object Model (wshom.ocx),
// which no registry serves: WshShell and IWshShortcut with the members the application uses,
// handed on at run time to the late-bound "WScript.Shell" COM object.
using System;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        string Arguments { get; set; }
        void Save();
    }

    public class WshShell
    {
        private readonly dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));

        /// <summary>
        /// Creates a shortcut object for the .lnk path; on an existing file it holds that file's
        /// settings. Nothing is written before Save.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(shell.CreateShortcut(pathLink));
        }

        private class Shortcut : IWshShortcut
        {
            private readonly dynamic link;

            internal Shortcut(dynamic link)
            {
                this.link = link;
            }

            public string TargetPath { get => link.TargetPath; set => link.TargetPath = value; }
            public string WorkingDirectory { get => link.WorkingDirectory; set => link.WorkingDirectory = value; }
            public int WindowStyle { get => link.WindowStyle; set => link.WindowStyle = value; }
            public string Description { get => link.Description; set => link.Description = value; }
            public string IconLocation { get => link.IconLocation; set => link.IconLocation = value; }
            public string Arguments { get => link.Arguments; set => link.Arguments = value; }
            public void Save() => link.Save();
        }
    }
}
