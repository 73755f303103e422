/*
 * Pins the JSON contract of the backup file and the hidden-item file. That contract covers the
 * camelCase property names and their order, a write-read-write round trip that must give identical
 * text, and the values read for fields the JSON leaves out.
 */
using System.Text.Json;
using Xunit;

namespace customMenu.Tests
{
    /// <summary>バックアップファイルと非表示項目ファイルの JSON 名と既定値</summary>
    public class BackupModelsTests
    {
        private static string[] Names(JsonElement element)
        {
            // Returns names in document order, so the equality checks below also fix the order of
            // the properties.
            return element.EnumerateObject().Select(p => p.Name).ToArray();
        }

        [Fact]
        public void BackupData_WritesItsJsonNamesAndReadsBack()
        {
            // Items are added through collection initializers, so MenuItems and each Targets list
            // must already exist on a new object.
            var data = new BackupData
            {
                BackupDate = new DateTime(2026, 12, 1, 9, 30, 0),
                ClassicContextMenuEnabled = true,
                Version = "1.2",
                MenuItems =
                {
                    new BackupMenuItem { Name = "メモ帳で開く", Command = @"C:\Windows\notepad.exe", Arguments = "\"%1\"", Targets = { "*" } },
                    new BackupMenuItem { Name = "ターミナル", Command = @"C:\Tools\wt.exe", Arguments = "-d \"%V\"", Targets = { @"Directory\Background" } }
                }
            };

            var json = JsonSerializer.Serialize(data);
            using var doc = JsonDocument.Parse(json);
            Assert.Equal(new[] { "backupDate", "classicContextMenuEnabled", "version", "menuItems" }, Names(doc.RootElement));
            Assert.Equal(new[] { "name", "command", "arguments", "targets" }, Names(doc.RootElement.GetProperty("menuItems")[1]));

            // No value is left at a default, so a field that doesn't read back changes the text.
            Assert.Equal(json, JsonSerializer.Serialize(JsonSerializer.Deserialize<BackupData>(json)));
        }

        [Fact]
        public void BackupData_MissingFieldsReadAsDefaults()
        {
            // Only one item's name is given, so every other value must come from the types' own
            // initial values.
            var back = JsonSerializer.Deserialize<BackupData>("{\"menuItems\":[{\"name\":\"x\"}]}")!;

            // A missing version reads as "1.3", not the "1.2" the first test writes.
            Assert.Equal("1.3", back.Version);
            Assert.False(back.ClassicContextMenuEnabled);
            // Assert.Single fails for zero or several items and returns the one item for the
            // checks below.
            var item = Assert.Single(back.MenuItems);
            Assert.Equal("x", item.Name);
            // Missing strings read as empty rather than null, and a missing Targets reads as an
            // empty list.
            Assert.Equal("", item.Command);
            Assert.Equal("", item.Arguments);
            Assert.Empty(item.Targets);
        }

        [Fact]
        public void HiddenMenuData_WritesItsJsonNamesAndReadsBack()
        {
            // Every field is non-empty, so the round trip at the end compares real values.
            var data = new HiddenMenuData
            {
                Items =
                {
                    new HiddenMenuEntry { Name = "共有", RawCommand = "share.exe \"%1\"", TargetKey = "*", RegistryKeyPath = @"HKEY_CLASSES_ROOT\*\shell\share" },
                    new HiddenMenuEntry { Name = "ここで開く", RawCommand = "open.exe \"%V\"", TargetKey = @"Directory\Background", RegistryKeyPath = @"HKEY_CLASSES_ROOT\Directory\Background\shell\open" }
                }
            };

            var json = JsonSerializer.Serialize(data);
            using var doc = JsonDocument.Parse(json);
            // The root holds only the items array.
            Assert.Equal(new[] { "items" }, Names(doc.RootElement));
            Assert.Equal(new[] { "name", "rawCommand", "targetKey", "registryKeyPath" }, Names(doc.RootElement.GetProperty("items")[1]));

            Assert.Equal(json, JsonSerializer.Serialize(JsonSerializer.Deserialize<HiddenMenuData>(json)));
        }

        [Fact]
        public void HiddenMenuData_MissingFieldsReadAsDefaults()
        {
            var back = JsonSerializer.Deserialize<HiddenMenuData>("{\"items\":[{\"name\":\"x\"}]}")!;

            var item = Assert.Single(back.Items);
            Assert.Equal("x", item.Name);
            // As with menu items, missing strings come back empty rather than null.
            Assert.Equal("", item.RawCommand);
            Assert.Equal("", item.TargetKey);
            Assert.Equal("", item.RegistryKeyPath);
        }
    }
}
