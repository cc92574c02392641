/*
 * Opens PDFs built by TestPdf with PdfFile.Open and checks the object layer. It covers classic and
 * stream cross-references, offsets counted from the header, RC4 and AES-256 decryption, recovery
 * from a damaged cross-reference, and incremental updates through PdfUpdate. Every test reads back
 * the same two values: Info's Title and the decoded page content. When both come back, each object
 * was reached through whatever index the reader ended up using.
 */
using System.Text;
using ObreVia.Engine;
using ObreVia.Engine.Objects;
using Xunit;

namespace ObreVia.Tests.Objects;

public class PdfFileTests
{
    [Fact]
    public void ReadsAClassicTableWithOffsetsFromTheHeader()
    {
        // Bytes before the header: every offset in the file counts from "%PDF-".
        var file = PdfFile.Open((byte[])[.. "junk\n"u8.ToArray(), .. TestPdf.Classic()], null);

        // "junk\n" is five bytes, so "%PDF-" starts at offset 5.
        Assert.Equal(5, file.HeaderOffset);
        Assert.Single(file.Pages());
        Assert.Equal("Title", TestPdf.Title(file));
        Assert.Equal("BT (Hello) Tj ET", TestPdf.Content(file));
        // Object 0 heads the free list in every table, so its entry is Free.
        Assert.Equal(PdfFile.EntryKind.Free, file.Entries[0].Kind);
    }

    [Fact]
    public void ReadsACrossReferenceStreamWithObjectStreams()
    {
        var file = PdfFile.Open(TestPdf.Streamed(), null);

        Assert.Equal("Title", TestPdf.Title(file));
        Assert.Equal("BT (Hello) Tj ET", TestPdf.Content(file));
        // Object 1, the catalog, is packed inside the object stream, so its entry is Compressed
        // rather than an offset.
        Assert.Equal(PdfFile.EntryKind.Compressed, file.Entries[1].Kind);
        Assert.Equal("Catalog", ((PdfName)file.Catalog!["Type"]!).Value);
    }

    public static TheoryData<string> Ciphers => ["RC4", "AES-256"];

    private static byte[] Encrypted(string cipher)
    {
        // The RC4 handler's key depends on the file identifier, so the same 16 bytes go both to
        // CreateRc4 and into the trailer's ID. The AES-256 handler is created without it.
        var id = Enumerable.Range(1, 16).Select(b => (byte)b).ToArray();
        return TestPdf.Classic(cipher == "RC4" ? StandardSecurity.CreateRc4("user", "owner", id) : StandardSecurity.CreateAes256("user", "owner"), id);
    }

    [Theory]
    [MemberData(nameof(Ciphers))]
    public void DecryptsWithTheUserOrOwnerPasswordAndRefusesAWrongOne(string cipher)
    {
        var data = Encrypted(cipher);

        foreach (var password in new[] { "user", "owner" })
        {
            var file = PdfFile.Open(data, password);
            Assert.NotNull(file.Security);
            Assert.Equal("Title", TestPdf.Title(file));
            Assert.Equal("BT (Hello) Tj ET", TestPdf.Content(file));
        }
        // A wrong password gives PasswordRequired, the same error as giving no password at all.
        var error = Assert.Throws<PdfException>(() => PdfFile.Open(data, "wrong"));
        Assert.Equal(PdfError.PasswordRequired, error.Error);
    }

    [Theory]
    [InlineData("startxref")]
    [InlineData("offsets")]
    public void RebuildsADamagedCrossReferenceByScanning(string damage)
    {
        var text = Encoding.Latin1.GetString(TestPdf.Classic());
        // Adding 10 skips the nine letters of "startxref" and its newline, so the index lands on
        // the first digit of the offset.
        var startxref = text.LastIndexOf("startxref") + 10;
        // Either startxref leads nowhere, or a line inserted before object 2 moves every later
        // object away from its listed offset while the table itself is still found.
        text = damage == "startxref"
            ? text[..startxref] + "999999\n%%EOF\n"
            : text[..startxref].Insert(text.IndexOf("2 0 obj"), "% inserted line\n") + (int.Parse(text[startxref..].Split('\n')[0]) + 16) + "\n%%EOF\n";

        // In the offsets case, the inserted "% inserted line\n" is 16 bytes, so the new startxref
        // is the old value plus 16. The table is still found, but every entry from object 2 on
        // points 16 bytes early. Both damaged files must still yield the title and content.
        var file = PdfFile.Open(Encoding.Latin1.GetBytes(text), null);

        Assert.Equal("Title", TestPdf.Title(file));
        Assert.Equal("BT (Hello) Tj ET", TestPdf.Content(file));
    }

    [Fact]
    public void GarbageIsDamaged()
    {
        // A header followed by no objects and no cross-reference leaves nothing to rebuild from,
        // so Open throws Damaged.
        Assert.Equal(PdfError.Damaged, Assert.Throws<PdfException>(() => PdfFile.Open("%PDF-1.7\nnothing here"u8.ToArray(), null)).Error);
    }

    public static TheoryData<string> Kinds => ["classic", "stream", "RC4"];

    [Theory]
    [MemberData(nameof(Kinds))]
    public void AnUpdateIsAppendedAndReadBackOverTheOldRevision(string kind)
    {
        var original = kind switch { "classic" => TestPdf.Classic(), "stream" => TestPdf.Streamed(), _ => Encrypted("RC4") };
        // "user" also goes to the unencrypted kinds, which open with it as well.
        var file = PdfFile.Open(original, "user");
        var update = new PdfUpdate(file);
        var info = (PdfReference)file.Trailer["Info"]!;
        var note = update.Add(PdfString.FromText("Note"));
        update.Set(info, new PdfDictionary { ["Title"] = PdfString.FromText("Changed"), ["Note"] = note });

        // offsets maps object numbers to byte positions in saved; the asserts below check that
        // each one lands on its "n 0 obj" header.
        var saved = update.Save(out var offsets);

        // The update is appended: the old file is an unchanged prefix of the saved one.
        Assert.Equal(original, saved[..original.Length]);
        Assert.StartsWith($"{info.Number} 0 obj", Encoding.ASCII.GetString(saved, (int)offsets[info.Number], 12));
        Assert.StartsWith($"{note.Number} 0 obj", Encoding.ASCII.GetString(saved, (int)offsets[note.Number], 12));
        var now = PdfFile.Open(saved, "user");
        Assert.Equal("Changed", TestPdf.Title(now));
        Assert.Equal("Note", ((PdfString)now.Resolve(((PdfDictionary)now.Resolve(info)!)["Note"])!).Text);
        Assert.Equal("BT (Hello) Tj ET", TestPdf.Content(now));
        // New objects are numbered above every number already in the file.
        Assert.True(note.Number > file.Entries.Keys.Max());
        // Opening only the old prefix still gives the old title, so the earlier revision stays
        // readable.
        Assert.Equal("Title", TestPdf.Title(PdfFile.Open(saved.AsMemory(0, original.Length), "user")));
    }
}
