/*
 * Drives the app through scripted runs against the test host to check how it handles media. Photos
 * and album pictures are shrunk before upload, drawn signatures are stored, attachments open by
 * their kind, and QR scans fill queries, forms and pages. The record page's map, dialer, video,
 * panorama, BIM and document viewers open from their buttons. Two static helpers write input PNGs
 * into fresh temp folders, either blank images of a given size or QR codes of a text. Each test
 * then checks the printed screen text and, where something was saved, the JSON rows and files the
 * server keeps under host.Work.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>
/// One AppHost instance is shared by all tests in this class through the xUnit class fixture, so
/// rows saved by one test stay in the server's work files for the others; the lookups below
/// therefore find rows by the title each test gives its own record.
/// </summary>
public class MediaJobTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>A PNG image of the given size in a new folder.</summary>
    static string Png(int width, int height)
    {
        // Each call gets its own temp subdirectory, so the fixed name photo.png never clashes; the
        // name matters because the download link matched after reopening ends in /photo.png.
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "photo.png");
        using var f = File.Create(png);
        // The buffer is width*height*4 zero bytes, one RGBA quad per pixel, so only the image size
        // carries meaning; 400x300 gives 480,000 bytes.
        new StbImageWriteSharp.ImageWriter().WritePng(new byte[width * height * 4], width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
        return png;
    }

    /// <summary>A PNG of the QR code of the text.</summary>
    static string Qr(string text)
    {
        // ZXing is asked for a 200x200 QR code in UTF-8 so the Chinese and JSON payloads survive
        // the round trip; the returned pixels are four bytes each, and since the code is pure
        // black and white the channel order does not change what a scanner reads.
        var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.QrCode.QrCodeEncodingOptions { Width = 200, Height = 200, CharacterSet = "UTF-8" } }.Write(text);
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "code.png");
        using var f = File.Create(png);
        new StbImageWriteSharp.ImageWriter().WritePng(pixels.Pixels, pixels.Width, pixels.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
        return png;
    }

    /// <summary>Width and height of the PNG file the server keeps under the id.</summary>
    (int, int) HeldPngSize(string id)
    {
        // Reads the stored upload straight from files/<id> in the server's work folder rather than
        // through the API, so the size checked is what was actually kept.
        var b = File.ReadAllBytes(Path.Combine(host.Work, "files", id));
        // A PNG begins with an 8-byte signature, then the IHDR chunk's 4-byte length and 4-byte
        // type, so bytes 16-19 and 20-23 are the big-endian width and height; a 200x150 file holds
        // 0,0,0,200 and then 0,0,0,150.
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    [Fact]
    public void PhotoTakenIsShrunkAsTheSettingsSayUploadedAndShownOnReopening()
    {
        // A 400x300 image is taken through the photo page and saved; the 200x150 expected below is
        // half on each side, keeping the 4:3 ratio.
        var saved = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 新增", "type 1 中庭積水", $"file {Png(400, 300)}", "tap 現場照片", "wait 1500", "tap 確定", "tap 存檔"]);
        Assert.Contains("== 拍照 ==", saved);
        Assert.Contains("中庭積水", Last(saved));
        var reopened = Last(host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 中庭積水", "wait 1000"]));
        // The file id is the path segment just before /photo.png in the reopened record's download
        // link; if nothing matches, the id is empty and reading the file fails the test.
        var id = Regex.Match(reopened, @"\[ http://\S+/file/file/download/(\w+)/photo.png \]").Groups[1].Value;
        Assert.Equal((200, 150), HeldPngSize(id));
    }

    [Fact]
    public void AlbumPhotoOfTheCamerasStripIsShrunkUploadedAndShownOnReopening()
    {
        // This time the picture comes through the camera icon's album choice instead of the photo
        // page, so shrinking is checked on a second path.
        host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 新增", "type 1 相簿照片", $"file {Png(400, 300)}", "tap icon_camera_48px", "tap 相簿", "wait 2000", "tap 存檔", "wait 1000"]);
        var reopened = Last(host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 相簿照片", "wait 2500"]));
        Assert.Contains("相片集\n[ image ]\n[ icon_camera_48px ]", reopened);
        // The record's photos field holds the id of a file.file group row, and that row's files
        // array lists the stored uploads; the first entry's id names the PNG on disk.
        var group = Held("file.file", "id", Held("service.repair", "title", "相簿照片")["photos"]!.ToString());
        Assert.Equal((200, 150), HeldPngSize(group["files"]![0]!["id"]!.ToString()));
    }

    /// <summary>The first row of the server's work file for the entity whose field has the value.</summary>
    JsonNode Held(string entity, string field, string value) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(host.Work, entity + ".json")))!.AsArray().First(r => r![field]?.ToString() == value)!;

    [Fact]
    public void DrawnSignatureIsUploadedAsAnImageAndAnEmptyOneIsRefused()
    {
        // The first confirm is tapped while the pad is still empty; the draw step then adds one
        // stroke of three points, and show prints the pad's stroke count.
        var screen = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 新增", "type 1 住戶驗收", "tap 簽名", "tap 確定", "wait 1000",
            "draw 10,10 60,40 110,10", "tap 確定", "wait 1000", "show", "tap 存檔", "tap 住戶驗收", "wait 1000"]);
        Assert.DoesNotContain("no signature pad on screen", screen);
        Assert.Contains("[signature pad] 1 strokes", screen);
        Assert.Contains("住戶簽名\n[ image ]", Last(screen));
        var group = Held("file.file", "id", Held("service.repair", "title", "住戶驗收")["signId"]!.ToString());
        var bytes = File.ReadAllBytes(Path.Combine(host.Work, "files", group["files"]![0]!["id"]!.ToString()));
        // 0xFF 0xD8 is the JPEG start-of-image marker, so the signature is kept as a JPEG although
        // the photos here are stored as PNG.
        Assert.Equal([0xFF, 0xD8], bytes[..2]);
    }

    [Fact]
    public void ReadOnlySignatureStaysOpenWhileEmptyAsSignatureEmptyEnabledSays()
    {
        // This record already exists on the server, and it is the one the scan tests reach by the
        // number 3; its signature pad still opens, and the drawing is saved and linked through
        // signId.
        var screen = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 水管漏水", "wait 1500", "tap 簽名", "wait 1000",
            "draw 10,10 60,40 110,10", "tap 確定", "wait 1000", "tap 存檔", "wait 1000"]);
        Assert.Contains("[signature pad] 1 strokes", screen);
        Assert.Contains("存檔成功", Last(screen));
        Assert.NotNull(Held("file.file", "id", Held("service.repair", "title", "水管漏水")["signId"]!.ToString())["files"]![0]);
    }

    [Fact]
    public void AttachmentsOpenByTheirKindAndADeletedOneLeavesTheRecord()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The contents are only enough to tell the kinds apart; the PDF text is 8+1+5+1 = 15
        // bytes, which the reader later reports as "PDF document, 15 bytes".
        File.WriteAllText(Path.Combine(dir, "規約.pdf"), "%PDF-1.4\n%test\n");
        File.WriteAllText(Path.Combine(dir, "公告.txt"), "停車場清洗時間：週六上午");
        File.WriteAllText(Path.Combine(dir, "會議.docx"), "PK docx");
        // Each file is picked and then added with the plus button, so one record ends up with
        // three attachments in this order.
        host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 新增", "type 1 社區規約", .. new[] { "規約.pdf", "公告.txt", "會議.docx" }
            .SelectMany(f => new[] { $"file {Path.Combine(dir, f)}", "tap plus" }), "tap 存檔"]);
        // The PDF goes to the reader, the text file opens as text inside the app, and the docx is
        // handed to the device launcher; x_circle and its confirm then delete the PDF attachment.
        var screen = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 社區規約", "wait 1000", "tap icon_file_pdf", "tap 閱讀器", "wait 1000", "show",
            "back", "tap icon_file_unknown", "wait 1000", "show", "back", "tap icon_file_word", "tap 打開", "wait 1000", "tap x_circle", "tap 確定", "wait 1000"]);
        Assert.Contains("== 規約 ==\n規約\nPDF document, 15 bytes", screen);
        Assert.Contains("== 打開檔案 ==\n打開檔案\n停車場清洗時間：週六上午", screen);
        // The launcher line gives the path of the local copy, and the test reads that copy to show
        // the downloaded bytes are unchanged.
        var opened = Regex.Match(screen, @"\(device\) Launcher.OpenAsync file (\S+) 打開檔案").Groups[1].Value;
        Assert.Equal("會議.docx", Path.GetFileName(opened));
        Assert.Equal("PK docx", File.ReadAllText(opened));
        Assert.DoesNotContain("icon_file_pdf", Last(screen));
        var files = Held("file.file", "id", Held("service.repair", "title", "社區規約")["fileId"]!.ToString())["files"]!.AsArray();
        // Only the PDF has left the group row, and the other two keep their upload order.
        Assert.Equal(["公告.txt", "會議.docx"], files.Select(f => f!["fileName"]!.ToString()));
    }

    [Fact]
    public void ScannedCodeFillsTheQueryByJsonByQrcodeApiNumberOrByUrlParameters()
    {
        // Each scan opens the scanner, feeds it a QR PNG and prints the screen, so the three
        // payload forms can be seen in turn.
        string[] Scan(string code) => ["tap icon_scan", $"scan {Qr(code)}", "wait 1000", "show"];
        // JSON sets fields by name, a bare number loads that record's values, and a URL's query
        // string sets fields by parameter; each scan replaces the title, so the final query uses
        // only the last one.
        var screen = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap search", .. Scan("""{"title":"電梯異音"}"""), .. Scan("3"),
            .. Scan("https://example.org/repair?title=大廳燈具故障"), "tap 查詢"]);
        Assert.Contains("[1: ] 電梯異音\n", screen);
        Assert.Contains("[1: ] 水管漏水\n", screen);
        Assert.Contains("[1: ] 大廳燈具故障\n", screen);
        Assert.Contains("大廳燈具故障", Last(screen));
        Assert.DoesNotContain("水管漏水", Last(screen));
    }

    [Fact]
    public void ScanEntryFillsTheFormByJsonByItsApiNumberOrByUrlParameters()
    {
        string[] Scan(string code) => ["tap icon_scan2", $"scan {Qr(code)}", "wait 1000", "show"];
        // Unlike the query page, the last payload here is a bare key=value string with no URL
        // around it.
        var screen = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 新增", .. Scan("""{"title":"門禁故障","phone":"0911222333"}"""),
            .. Scan("3"), .. Scan("title=車道鐵捲門故障&phone=0933444555")]);
        Assert.Contains("[1: ] 門禁故障\n", screen);
        Assert.Contains("0911222333", screen);
        Assert.Contains("[1: ] 水管漏水\n", screen);
        // A bare number copies the whole record, including the server-made number in field 2, not
        // only its title.
        Assert.Contains("[2: ] RP2025020300001\n", screen);
        Assert.Contains("[1: ] 車道鐵捲門故障\n", Last(screen));
        Assert.Contains("0933444555", Last(screen));
    }

    [Fact]
    public void ScanButtonAndScanViewPutTheJsonOrUrlParametersOfTheCodeOnThePage()
    {
        // The first code comes in through the page's scan icon and the second through an embedded
        // scan view; both payloads set the title and the phone.
        var screen = host.Run(host.Url, [.. SignIn, "tap 掃碼帶入", "wait 1000", "tap icon_scan", $"scan {Qr("""{"title":"門禁故障","phone":"0911222333"}""")}", "wait 1000", "show",
            "tap 掃描條碼", $"scan {Qr("https://example.org/repair?title=車道鐵捲門故障&phone=0933444555")}", "wait 1000"]);
        Assert.Contains("門禁故障\n0911222333", screen);
        Assert.Contains("車道鐵捲門故障\n0933444555", Last(screen));
    }

    [Fact]
    public void PositionOpensItsMapLinkPhoneDialsAndVideoButtonPlaysTheRecordsVideo()
    {
        // The position step runs before sign-in; the map link text expected below is that position
        // with the trailing zero dropped, so 25.0330 becomes 25.033.
        string[] open = ["position 25.0330,121.5654", .. SignIn, "tap 現場照片", "tap 電梯異音", "wait 1000"];
        var map = host.Run(host.Url, [.. open, "tap phone", "tap 25.033,121.5654", "wait 1000"]);
        Assert.Contains("(device) PhoneDialer.Open 0227001234", map);
        Assert.Contains("[web] https://maps.example.org/?q=25.033,121.5654", Last(map));
        // The video check starts from a fresh run of the same opening steps, so the earlier dialer
        // and map taps do not affect it.
        var video = host.Run(host.Url, [.. open, "tap 播放影片", "wait 1000"]);
        Assert.Contains("[web] https://videos.example.org/elevator.mp4", Last(video));
    }

    [Fact]
    public void PanoramaButtonOpensTheServersViewerForTheRecordsId()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 電梯異音", "wait 1000", "tap 全景", "wait 1000"]);
        Assert.Contains("== 全景 ==", Last(screen));
        // The viewer URL carries the record's id 12 and opentype=app, and the viewer page prints
        // that id back.
        Assert.Contains($"[web] {host.Url}360/index.html?opentype=app&id=12\n360 index.html\n12", Last(screen));
        // The token is the first single-quoted text beginning with "ey" anywhere in the run, and
        // the viewer must receive that same value as window.jwt_access_token.
        Assert.Contains($"(js) window.jwt_access_token = '{Regex.Match(screen, "'(ey[^']+)'").Groups[1].Value}';", screen);
    }

    [Fact]
    public void PanoramaChosenFromTheServersListBimAndPdfButtonsOpenTheirViewers()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 現場照片", "tap 電梯異音", "wait 1000", "tap 選擇全景", "tap 選擇已有全景", "wait 1000",
            "show", "tap 頂樓全景", "wait 500", "tap 選擇全景", "wait 1000", "show", "back", "wait 500", "tap BIM圖資", "wait 1000", "show",
            "back", "wait 500", "tap 規約文件", "wait 1000"]);
        // The chooser lists the server's panoramas; picking one opens the viewer with that
        // panorama's id 22 instead of the record's 12.
        Assert.Contains("請選擇\n-\n[ icon_list ]\n中庭全景\n-\n[ icon_list ]\n頂樓全景", screen);
        Assert.Contains($"[web] {host.Url}360/index.html?opentype=app&id=22\n360 index.html\n頂樓全景", screen);
        Assert.Contains($"[web] {host.Url}BIM/index.html?opentype=app&id=7\nBIM index.html", screen);
        Assert.Contains("== 規約文件 ==\n規約文件\n[web] https://docs.google.com/gview?embedded=true&url=https://example.org/rules.pdf", Last(screen));
    }

    [Fact]
    public void HtmlPageTheSystemSetsIsTheFirstPageAtTheApiRoot()
    {
        // RunOnSite gets a rewrite of the settings text that inserts a UseHtmlUrl element, plus a
        // fresh data folder; that page must open at the API root without any sign-in screen.
        var (url, screen) = host.RunOnSite(x => x.Replace("<Settings>", "<Settings><UseHtmlUrl>/BIM/index.html</UseHtmlUrl>"),
            Directory.CreateTempSubdirectory().FullName, "wait 2000");
        Assert.Contains($"[web] {url}BIM/index.html\nBIM index.html\n(js) init('');", Last(screen));
        Assert.DoesNotContain("登入", screen);
    }
}
