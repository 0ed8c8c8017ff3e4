/*
 * Imports the encrypted media index from the player folder into the file cache once, and only when
 * the cache exists and has no index yet. The file is decrypted whole with Cipher.Decrypt and read
 * as XML element by element. Each matching element with an integer id becomes an (id, relative
 * path, name) entry. Entries go to FileCache.AddEntries only after the whole document is read, so
 * nothing is added when decryption or parsing fails. The saved count is logged against the number
 * read, and errors are logged with the file path.
 */
using System.Xml;
using ha;

namespace Alarms;

public static class FileIndexer
{
    public static void
        ImportIndex(string folder)
    {
        FileCache? kesh = FileCache.Instance;
        if (kesh is null ||
            kesh.ImaIndeks)
        {
            return;
        }

        string putanja =
            Path.Combine(
                folder,
                Messages.dt());
        // If the plain name is missing, the same name with a suffix appended is tried next; if
        // neither exists, a message is logged and nothing is imported.
        if (!File.Exists(putanja))
            putanja +=
                Messages.dU();
        if (!File.Exists(putanja))
        {
            Log.LogInfo(
                Messages
                    .du());
            return;
        }

        try
        {
            byte[] sadrzaj =
                Cipher.Decrypt(
                    File
                        .ReadAllBytes(
                            putanja));
            List<(int id,
                    string relativna,
                    string naziv)> stavke =
                [];
            using (MemoryStream ms =
                new(sadrzaj))
            {
                using XmlReader
                    reader =
                    XmlReader.Create(
                        ms);
                while (reader
                    .Read())
                {
                    // Skips every node that is not a matching element or whose id attribute is
                    // missing or non-numeric.
                    if (reader
                        .NodeType !=
                        XmlNodeType
                            .Element ||
                        reader.Name !=
                        Messages.dV() ||
                        !int.TryParse(
                            reader
                                .GetAttribute(
                                    Messages.dv()),
                            out int id))
                    {
                        continue;
                    }

                    string url =
                        reader
                            .GetAttribute(
                                Messages
                                    .dW()) ??
                        Messages.L();
                    // When the URL contains the marker text, its first 13 characters are dropped;
                    // URLs of 13 characters or fewer become Messages.L().
                    if (url.Contains(Messages
                            .dw()))
                    {
                        url =
                            url.Length >
                            13 ?
                            url[13..]
                            :
                            Messages.L();
                    }

                    // Both slash kinds become the platform separator and leading separators are
                    // removed. For example, "\media/a.mp4" becomes "media/a.mp4" on Linux, so the
                    // path stays relative when it is later joined to a folder.
                    url = url
                        .Replace(
                            '\\',
                            Path
                                .DirectorySeparatorChar)
                        .Replace(
                            '/',
                            Path
                                .DirectorySeparatorChar)
                        .TrimStart(
                            Path
                                .DirectorySeparatorChar);
                    stavke.Add((
                        id,
                        url,
                        reader
                            .GetAttribute(
                                Messages.dX()) ??
                        Messages
                            .L()));
                }
            }

            // The log line compares the count AddEntries returns with the number of entries read.
            int sacuvano =
                kesh.AddEntries(
                    stavke);
            Log.LogInfo(
                Messages.dx() +
                Path.GetFileName(
                    putanja) +
                Messages.aC() +
                sacuvano +
                Messages.dY() +
                stavke.Count +
                Messages.dy());
        }
        catch (Exception greska)
        {
            Log.LogException(
                Messages.dZ() +
                putanja,
                greska);
        }
    }
}
