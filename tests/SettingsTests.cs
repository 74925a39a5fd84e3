/*
 * Checks Settings against its file: address normalising, the default server, zoom clamping, bounds
 * parsing, keeping other keys on save, and defaults for an unreadable file. xUnit builds the class
 * anew for each test, so the constructor's delete gives every test the defaults.
 */
using System.Drawing;

namespace TalraRel.Tests
{
    public class SettingsTests
    {
        public SettingsTests() => File.Delete(Harness.SettingsFile);

        [Fact]
        public void AddressIsNormalised()
        {
            // A missing scheme becomes https, surrounding spaces and trailing slashes are dropped,
            // and a blank address gives an empty string.
            Assert.Equal("https://mail.example.com", Settings.Normalise(" mail.example.com/ "));
            Assert.Equal("http://127.0.0.1:8080", Settings.Normalise("http://127.0.0.1:8080//"));
            Assert.Equal("", Settings.Normalise("  "));
        }

        [Fact]
        public void ServerFallsBackToTheDefaultAndIsStoredNormalised()
        {
            Assert.Equal("https://talrarel.com", Settings.Server);
            Harness.WriteSettings("{\"server\":\"\"}");
            Assert.Equal("https://talrarel.com", Settings.Server);
            Settings.Server = "mail.example.com/";
            Assert.Contains("\"server\":\"https://mail.example.com\"", File.ReadAllText(Harness.SettingsFile));
        }

        [Fact]
        public void ZoomIsClampedOnWriteAndOnRead()
        {
            // Zoom stays between 0.5 and 3 whether it is set in code or read from the file.
            Settings.Zoom = 5;
            Assert.Equal(3, Settings.Zoom);
            Settings.Zoom = 0.1;
            Assert.Equal(0.5, Settings.Zoom);
            Harness.WriteSettings("{\"zoom\":9}");
            Assert.Equal(3, Settings.Zoom);
        }

        [Fact]
        public void BoundsRoundTripAndNullKeepsTheStoredValue()
        {
            Settings.Bounds = new Rectangle(1, 2, 800, 600);
            // Setting null keeps the stored rectangle, while a stored value with too few numbers
            // reads as null.
            Settings.Bounds = null;
            Assert.Equal(new Rectangle(1, 2, 800, 600), Settings.Bounds);
            Harness.WriteSettings("{\"bounds\":\"1,2,3\"}");
            Assert.Null(Settings.Bounds);
        }

        [Fact]
        public void SavingOneSettingKeepsTheOthers()
        {
            // Other keys, whatever their JSON type, must survive a save of zoom.
            Harness.WriteSettings("{\"server\":\"https://a.example\",\"theme\":\"dark\",\"count\":2,\"beta\":true}");
            Settings.Zoom = 2;
            Assert.Equal("https://a.example", Settings.Server);
            var saved = File.ReadAllText(Harness.SettingsFile);
            foreach (var part in new[] { "\"theme\":\"dark\"", "\"count\":2", "\"beta\":true", "\"zoom\":2" }) Assert.Contains(part, saved);
        }

        [Fact]
        public void AnUnreadableFileGivesTheDefaults()
        {
            Harness.WriteSettings("{not json");
            Assert.Equal("https://talrarel.com", Settings.Server);
            Assert.Equal(1.0, Settings.Zoom);
            Assert.Null(Settings.Bounds);
        }
    }
}
