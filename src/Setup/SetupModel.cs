using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ChiliLauncher;

namespace ChiliSetup
{
    // The window's state: what the view draws and the window changes.
    public sealed class SetupModel
    {
        // The rail: one step for each page up to the last.
        public static readonly string[] Steps = { "Welcome", "Disc", "Folder", "Options", "Install", "Done" };

        public Page Page;
        public int Furthest;
        public bool Uninstaller;
        public string Version = "";
        public string Damaged;          // why the payload cannot be installed; null when it can
        public string Message;          // a problem shown in the bottom bar

        // The payload's parts and the settings page.
        public long ProgramBytes, HdBytes;
        public bool HasHd = true, HdLoading = true, Desktop = true, StartMenu = true, Launch = true;

        // The disc.
        public string DiscPath;
        public bool Checking;
        public DiscResult Disc;
        public bool DragOver;
        public BitmapSource Icon0, Pic1, Pic1Soft;

        // The folder.
        public string Dir;
        public bool FolderChecking;
        public FolderCheck Folder;

        // The install.
        public bool Installing, Updating, RolledBack;
        public long Done, Total;
        public string Current;
        public InstallResult Result;

        // The uninstaller: Removing is 0 before, 1 while, 2 done, 3 failed.
        public bool RemoveAll;
        public int Removing;
        public string RemoveMessage;
        public List<string> Kept;

        // Music and input.
        public bool MusicOn, Muted;
        public int Volume = 60;
        public Device Device;
        public PadKind PadLook;
        public Question Ask;

        public int StepIndex { get { return Page == Page.Uninstall ? 0 : Math.Min(5, (int)Page); } }

        // As Installer.Need: the program, the pack when chosen, and 50 MB.
        public long Need { get { return ProgramBytes + (HdLoading && HasHd ? HdBytes : 0) + 50L * 1048576; } }

        public bool DiscOk { get { return Disc != null && !Checking && Disc.Ok; } }
        public bool FolderOk { get { return Folder != null && !FolderChecking && Folder.Ok; } }
        public bool Update { get { return Folder != null && Folder.Verdict == FolderVerdict.Update; } }
        public bool Failed { get { return Result != null && Result.Code != 0; } }

        // The disc's icon and background from its PNG bytes, and a softer
        // background for large scales; null clears them.
        public void SetPictures(DiscResult disc)
        {
            Icon0 = disc == null ? null : Decode(disc.Icon0);
            Pic1 = disc == null ? null : Decode(disc.Pic1);
            Pic1Soft = Pic1 == null ? null : ArtFolder.Soft(Pic1, 1.5);
        }

        static BitmapSource Decode(byte[] png)
        {
            if (png == null || png.Length == 0) return null;
            try
            {
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                b.StreamSource = new MemoryStream(png);
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch (Exception e)
            {
                Log.Line("a picture of the disc cannot be read: " + e.Message);
                return null;
            }
        }
    }

    // A question over the page: its buttons, the one Esc and B answer, the one
    // that has the focus first, and whether the first one destroys something.
    public sealed class Question
    {
        public string Text;
        public string[] Buttons;
        public int Cancel, Focus;
        public bool Danger;
        public Action<int> Answer;
    }

    // The setup's typefaces, picked from the launcher's.
    public static class Faces
    {
        public static Typeface Display, Label, Line, Numbers, Path;

        public static string Loaded
        {
            get
            {
                return Display == null ? "not loaded" : "display " + Name(Display) + ", label " + Name(Label) + ", line " + Name(Line) +
                    ", numbers " + Name(Numbers) + ", path " + Name(Path);
            }
        }

        public static void Load()
        {
            Display = ChiliLauncher.Fonts.Display;
            Label = ChiliLauncher.Fonts.Semi;
            Line = ChiliLauncher.Fonts.Ui;
            Numbers = ChiliLauncher.Fonts.Semi;
            Path = ChiliLauncher.Fonts.Mono;
        }

        static string Name(Typeface t)
        {
            return t.FontFamily.Source;
        }
    }
}
