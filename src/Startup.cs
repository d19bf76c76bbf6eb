/*
 * Starts the upscaler window on an STA thread, and counts trial days from a tick count that is
 * written under local application data on the first call.
 */
using System;
using System.IO;
using System.Windows.Forms;

public static class Startup
{
    [STAThread]
    public static void Main()
    {
        Application.Run(new UpscalerForm());
    }

    public static int GetRemainingDays()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageUpscaler");
        string path = Path.Combine(folder, "trial.txt");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, DateTime.UtcNow.Ticks.ToString());
        }
        // Whole elapsed days are truncated: 31 elapsed days give 30 - 31 = -1, which is clamped to
        // 0.
        return Math.Max(0, 30 - (int)(DateTime.UtcNow - new DateTime(long.Parse(File.ReadAllText(path)))).TotalDays);
    }
}
