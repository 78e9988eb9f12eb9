/*
 * Tests that UnZip extracts an archive built with System.IO.Compression, recreating nested folders
 * and replacing a file that already exists.
 */
using System;
using System.IO;
using System.IO.Compression;
using update_ap;
using Xunit;

public class ZipHelperTests
{
    [Fact]
    public void UnZipPutsTopFolderNestedFolderAndFilesIntoTargetOverAnOldFile()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string target = Path.Combine(root, "temp");
        // The archive sits inside the extraction target, so UnZip writes into the same folder that
        // holds its source.
        string zipFile = Path.Combine(target, "update.zip");
        Directory.CreateDirectory(Path.Combine(target, "Player"));
        // A stale file with different content shows that extraction overwrites it rather than
        // keeping it.
        File.WriteAllText(Path.Combine(target, "Player", "player.exe"), "left from an earlier try");
        using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
        {
            Write(zip, "Player/player.exe", "new player");
            Write(zip, "Player/skins/dark/skin.xml", "<skin/>");
        }

        new ZipHelper().UnZip(zipFile, target);

        Assert.Equal("new player", File.ReadAllText(Path.Combine(target, "Player", "player.exe")));
        Assert.Equal("<skin/>", File.ReadAllText(Path.Combine(target, "Player", "skins", "dark", "skin.xml")));
        Directory.Delete(root, true);
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        // Disposing the writer flushes the text and closes the entry stream before the next entry
        // is created.
        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
            writer.Write(text);
    }
}
