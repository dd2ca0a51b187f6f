using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaTix.Tests
{
    public sealed class LauncherFormTests : IDisposable
    {
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        private static readonly string ConfigPath = Path.Combine(Root, "config.ini");

        public LauncherFormTests()
        {
            File.Delete(ConfigPath);
        }

        public void Dispose()
        {
            File.Delete(ConfigPath);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void StartShowsWindowWithPanelsLogoAndFirstLogLine()
        {
            using (LauncherForm form = new LauncherForm())
            {
                form.Show();
                Assert.Equal("Fentario Open Beta", form.Text);
                foreach (string name in new[] { "resolutionCombo", "windowedRadio", "fullscreenRadio", "soundSlider", "musicSlider", "saveButton", "statusLabel", "updateButton", "playButton", "siteButton", "siteBrowser" })
                {
                    Assert.Single(form.Controls.Find(name, true));
                }
                Assert.NotNull(All(form).OfType<PictureBox>().Single().Image);
                Assert.Contains(All(form).OfType<Label>(), label => label.Text == "Setari joc");
                Assert.Contains(All(form).OfType<Label>(), label => label.Text == "Site Fentario");
                Assert.EndsWith("Launcher pregatit." + Environment.NewLine, Find<TextBox>(form, "logBox").Text);
            }
        }

        [Fact]
        public void SettingsAreReadClampedAndSavedKeepingTheFile()
        {
            File.WriteAllLines(ConfigPath, new[] { "[LOGIN]", "Language=Rom", "[Window]", "Width=1280", "Height=720", "Windowed=0", "[Audio]", "SoundVolume=14", "MusicVolume=-2", "[Graphics]", "Shadows=1" });
            using (LauncherForm form = new LauncherForm())
            {
                form.Show();
                Assert.Equal("1280 x 720", Find<ComboBox>(form, "resolutionCombo").SelectedItem);
                Assert.True(Find<RadioButton>(form, "fullscreenRadio").Checked);
                Assert.Equal(10, Find<TrackBar>(form, "soundSlider").Value);
                Assert.Equal(0, Find<TrackBar>(form, "musicSlider").Value);

                Find<ComboBox>(form, "resolutionCombo").SelectedItem = "1920 x 1080";
                Find<RadioButton>(form, "windowedRadio").Checked = true;
                Find<TrackBar>(form, "soundSlider").Value = 3;
                Find<TrackBar>(form, "musicSlider").Value = 7;
                Assert.Equal("3", Find<Label>(form, "soundValue").Text);
                Find<Button>(form, "saveButton").PerformClick();

                Assert.Equal("Setarile au fost salvate.", Find<Label>(form, "statusLabel").Text);
                Assert.Contains("Setari salvate.", Find<TextBox>(form, "logBox").Text);
            }
            Assert.Equal(new[]
            {
                "[LOGIN]", "Language=Rom", "RememberMe=0", "EncryptedUsername=", "EncryptedPassword=",
                "[Window]", "Width=1920", "Height=1080", "Windowed=1",
                "[Audio]", "SoundVolume=3", "MusicVolume=7",
                "[Graphics]", "Shadows=1",
                "[CONNECTION SETTINGS]", "ServerIP=203.0.113.10", "ServerPort=44406",
            }, File.ReadAllLines(ConfigPath));
        }

        private static Control[] All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child))).ToArray();
        }
    }
}
