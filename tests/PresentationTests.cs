using System.IO.Compression;
using CyriZa.Mac.Compression;
using CyriZa.Mac.Models;

namespace CyriZa.Mac.Tests;

public sealed class PresentationTests : IDisposable
{
    readonly string folder = TestMedia.NewFolder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// A one-slide package that shows an opaque BMP and an uncompressed transparent PNG.
    /// </summary>
    async Task<string> MakePresentationAsync()
    {
        var bmp = await TestMedia.MakeAsync(Path.Combine(folder, "media", "image1.bmp"), "testsrc=s=160x120");
        var png = await TestMedia.MakeAsync(Path.Combine(folder, "media", "image2.png"), "testsrc2=s=160x120,format=rgba,colorchannelmixer=aa=0.5",
            "-compression_level", "0");
        const string rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = """<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Default Extension="png" ContentType="image/png"/><Override PartName="/ppt/media/image1.bmp" ContentType="image/bmp"/></Types>""",
            ["_rels/.rels"] = $"""<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="{rels}/officeDocument" Target="ppt/presentation.xml"/></Relationships>""",
            ["ppt/presentation.xml"] = """<p:presentation xmlns:p="http://schemas.openxmlformats.org/presentationml/2006/main"/>""",
            ["ppt/_rels/presentation.xml.rels"] = $"""<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="{rels}/slide" Target="slides/slide1.xml"/></Relationships>""",
            ["ppt/slides/slide1.xml"] = """<p:sld xmlns:p="http://schemas.openxmlformats.org/presentationml/2006/main"/>""",
            ["ppt/slides/_rels/slide1.xml.rels"] = $"""<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="{rels}/image" Target="../media/image1.bmp"/><Relationship Id="rId2" Type="{rels}/image" Target="../media/image2.png"/></Relationships>""",
        };
        var path = Path.Combine(folder, "deck.pptx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in parts)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        zip.CreateEntryFromFile(bmp, "ppt/media/image1.bmp");
        zip.CreateEntryFromFile(png, "ppt/media/image2.png");
        return path;
    }

    static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task SmartModeReencodesEmbeddedImagesAndRewritesTheirReferences()
    {
        var tools = await TestMedia.ToolsAsync();
        var input = await MakePresentationAsync();

        var result = await PresentationDocumentService.ExecuteAsync(input, null!, tools.FfmpegPath, tools.FfprobePath,
            ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.Auto);

        Assert.Equal(Path.Combine(folder, "deck_compressed.pptx"), result.OutputPath);
        Assert.Equal(2, result.ReencodedImages);
        using var zip = ZipFile.OpenRead(result.OutputPath);
        Assert.Null(zip.GetEntry("ppt/media/image1.bmp"));
        Assert.NotNull(zip.GetEntry("ppt/media/image1_imagezip.jpg"));
        Assert.Contains("Target=\"../media/image1_imagezip.jpg\"", Read(zip, "ppt/slides/_rels/slide1.xml.rels"));
        var types = Read(zip, "[Content_Types].xml");
        Assert.Contains("PartName=\"/ppt/media/image1_imagezip.jpg\" ContentType=\"image/jpeg\"", types);
        Assert.DoesNotContain("image1.bmp", types);
        Assert.Equal(Read(ZipFile.OpenRead(input), "ppt/slides/slide1.xml"), Read(zip, "ppt/slides/slide1.xml"));
    }

    [Fact]
    public async Task OldPptAndMacroPresentationsAreRefused()
    {
        var tools = await TestMedia.ToolsAsync();
        var ppt = Path.Combine(folder, "old.ppt");
        File.WriteAllText(ppt, "old");
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => PresentationDocumentService.ExecuteAsync(
            ppt, null!, tools.FfmpegPath, tools.FfprobePath, ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.Auto));
        Assert.Contains("PPT", refused.Message);

        var input = await MakePresentationAsync();
        using (var zip = ZipFile.Open(input, ZipArchiveMode.Update))
        {
            zip.GetEntry("[Content_Types].xml")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open());
            writer.Write("""<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Override PartName="/ppt/presentation.xml" ContentType="application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml"/></Types>""");
        }
        await Assert.ThrowsAsync<InvalidDataException>(() => PresentationDocumentService.ExecuteAsync(
            input, null!, tools.FfmpegPath, tools.FfprobePath, ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.Auto));
        Assert.DoesNotContain(Directory.GetFileSystemEntries(folder), f => Path.GetFileName(f).StartsWith(".imagezip-"));
        Assert.False(File.Exists(Path.Combine(folder, "deck_compressed.pptx")));
    }
}
