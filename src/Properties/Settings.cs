/*
 * The program's settings, kept in one XML file in App.WorkPath so that Mazeblock.exe and
 * Mazeblock.scr share them. LoadSetting keeps the defaults below for whatever the file lacks or
 * when it can't be read.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;

namespace Mazeblock.Properties
{
    public class Settings
    {
        public static Settings Default { get; private set; } = new();

        private static string SettingFile
        {
            get => Path.Combine(App.WorkPath, "settings.xml");
        }

        public Color BackColor { get; set; } = Colors.Transparent;
        public int BlockSize { get; set; } = 30;
        public int MaxChange { get; set; } = 4;
        public Color minRootColor { get; set; } = Colors.Gold;
        public Color maxRootColor { get; set; } = Colors.Violet;
        public Color wallColor { get; set; } = Colors.Navy;
        public int Easing { get; set; } = 0;    //  0 is random, else MainWindow.EasingType
        public string ImagePath { get; set; } = string.Empty;
        public string WallPath { get; set; } = string.Empty;
        public bool FrameBox { get; set; } = false;
        public string MainWindow { get; set; } = string.Empty;
        public string PrintvwDlg { get; set; } = string.Empty;
        public int PageOrient { get; set; } = 2;    //  1 landscape, 2 portrait
        public Size PageSize { get; set; } = new(793.7, 1122.5);     //  A4 in 1/96 inch
        public Color[] ImageColor { get; set; } = [Colors.Transparent, Colors.Transparent, Colors.Transparent];

        public void LoadSetting()
        {
            try
            {
                using (FileStream f = File.OpenRead(SettingFile))
                {
                    Default = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(f);
                }
            }
            catch
            {
            }
        }
        public void SaveSetting()
        {
            try
            {
                using (FileStream f = File.Create(SettingFile))
                {
                    new XmlSerializer(typeof(Settings)).Serialize(f, this);
                }
            }
            catch
            {
            }
        }
    }
}
