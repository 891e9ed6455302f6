/*
 * Tests the shared library directly: reply envelope parsing, page merging, dictionary blending,
 * URL parameter helpers, sign-token parsing, the property cache and text encryption. Tests that
 * need the platform swap the static D.Delegate for a small subclass and restore it in finally. The
 * assembly attribute runs the test classes one at a time, so no other test runs while the delegate
 * is swapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeTec.Tests;

public class LibraryRuleTests
{
    [Fact]
    public void ReplyEnvelopeGivesRowsPagingAndErrors()
    {
        // Parsing unwraps result.content into rows, takes totalElements as the total and last as
        // the end flag, and Data is the first row.
        var page = ApiDatas.Parse("""{"success":true,"error":null,"result":{"content":[{"id":1,"name":"A"},{"id":2,"name":"B"}],"totalElements":7,"size":2,"number":1,"last":false}}""");
        Assert.True(page.IsSuccess);
        Assert.Equal(new[] { "1", "2" }, page.ConvertAll(r => r["id"]));
        Assert.Equal(7, page.TotalElements);
        Assert.False(page.IsEndPage);
        Assert.Equal("A", page.Data["name"]);

        // A failed reply takes its message from error.message and holds no rows; text that is not
        // JSON also parses as a failure.
        var failed = ApiDatas.Parse("""{"success":false,"error":{"message":"密碼錯誤"},"result":null}""");
        Assert.False(failed.IsSuccess);
        Assert.Equal("密碼錯誤", failed.ErrorMsg);
        Assert.Empty(failed);

        var notJson = ApiDatas.Parse("<html>502</html>");
        Assert.False(notJson.IsSuccess);
        Assert.False("<html>502</html>".CheckResult());
    }

    [Fact]
    public void NextPageMergesIntoTheList()
    {
        var first = ApiDatas.Parse("""{"success":true,"result":{"content":[{"id":1}],"totalElements":2,"number":1,"last":false}}""");
        // Merge appends the next page's rows and takes its page number and last flag, so the list
        // ends with 2 rows at page 2.
        first.Merge(ApiDatas.Parse("""{"success":true,"result":{"content":[{"id":2}],"totalElements":2,"number":2,"last":true}}"""));
        Assert.Equal(2, first.Count);
        Assert.True(first.IsEndPage);
        Assert.Equal(2, first.PageIndex);
    }

    [Fact]
    public void BlendModesChooseWhichValuesWin()
    {
        // Left is rebuilt for each check because Blend writes into the left dictionary and returns
        // it unless its copy flag is true.
        Dictionary<string, string> Left() => new() { ["a"] = "1", ["b"] = null, ["c"] = "" };
        var right = new Dictionary<string, string> { ["a"] = "9", ["b"] = "8", ["c"] = "7", ["d"] = null };

        // Default lets right win every key; Complement only adds missing keys; NullFill fills null
        // values but keeps the empty string; ComplementEmpty also fills empty ones; NotNull skips
        // right's null values, so d is not added.
        Assert.Equal("9", Left().Blend(right)["a"]);
        var complement = Left().Blend(right, BlendMode.Complement);
        Assert.Equal("1", complement["a"]);
        Assert.True(complement.ContainsKey("d"));
        Assert.Equal("8", Left().Blend(right, BlendMode.NullFill)["b"]);
        Assert.Equal("", Left().Blend(right, BlendMode.NullFill)["c"]);
        Assert.Equal("7", Left().Blend(right, BlendMode.ComplementEmpty)["c"]);
        Assert.False(Left().Blend(right, BlendMode.NotNull).ContainsKey("d"));

        var original = Left();
        var copy = original.Blend(right, BlendMode.Default, true);
        Assert.Equal("1", original["a"]);
        Assert.Equal("9", copy["a"]);
    }

    [Fact]
    public void UrlParametersAreAddedReplacedAndRead()
    {
        // Without the flag only keys the url lacks are added, so size stays 4 and page is
        // appended; with true an existing key is removed and re-added at the end with the new
        // value.
        var url = "crm/announce/getAll?size=4&companyId=@@companyId#s@@";
        Assert.Equal("crm/announce/getAll?size=4&companyId=@@companyId#s@@&page=2", url.ParseUrlParams(new Dictionary<string, string> { ["size"] = "10", ["page"] = "2" }));
        Assert.Equal("crm/announce/getAll?companyId=@@companyId#s@@&size=10", url.ParseUrlParams(new Dictionary<string, string> { ["size"] = "10" }, true));
        Assert.Equal("crm/announce/getAll?size=4", url.RemoveUrlParam("companyId"));
        // Percent-encoded UTF-8 values are decoded when read and encoded back to the same text by
        // ToUrlParams.
        var d = "a/b?name=%E7%8E%8B%20a&x=1".GetUrlDictionary();
        Assert.Equal("王 a", d["name"]);
        Assert.Equal("name=%E7%8E%8B%20a&x=1", d.ToUrlParams());
        // A getList url counts as paged and a get with an id as a single-record call, but getAll
        // does not.
        Assert.True("baseinfo/sysCode/getList?pidCode=1".IsPaging());
        Assert.True("service/repair/get?id=1".IsDataApi());
        Assert.False("service/repair/getAll".IsDataApi());
    }

    [Fact]
    public void SignTokensAreNormalisedAndSessionOnesFilled()
    {
        var saved = D.Delegate;
        D.Delegate = new SessionDelegate();
        try
        {
            // Brace tokens and bare name#type tokens in a query become @@ markers, and session
            // (#s) markers are filled through the delegate's Format unless false is passed.
            Assert.Equal("a=@@id#r@@&b=C01", "a={id#r}&b={companyId#s}".SignParse());
            Assert.Equal("a=@@id#r@@&b=@@companyId#s@@", "a={id#r}&b=@@companyId#s@@".SignParse(false));
            Assert.Equal("x/getAll?id=@@id#qr@@&companyId=C01&size=3", "x/getAll?id=id#qr&companyId=companyId#s&size=3".SignParse());
            // True only while a marker other than a session one remains.
            Assert.True("x=@@id#r@@".HasSignWithoutSession());
            Assert.False("x=@@id#s@@".HasSignWithoutSession());
        }
        finally { D.Delegate = saved; }
    }

    class SessionDelegate : CommonDelegate
    {
        /// <summary>
        /// Fills only the company session marker, so every other marker stays visible to the
        /// assertions.
        /// </summary>
        public override string Format(string str, Dictionary<string, string> data, string pageid = null) =>
            str.Replace("@@companyId#s@@", "C01");
    }

    [Fact]
    public void CachePropertiesPersistAndClearingKeepsTheUsersOwn()
    {
        var saved = D.Delegate;
        var dir = Directory.CreateTempSubdirectory().FullName;
        D.Delegate = new FolderDelegate(dir);
        try
        {
            // The third argument is the type each property is filed under; ClearPropertie drops
            // the xaml and menu entries but keeps the Propertie one, and removing that type then
            // makes the default come back.
            Cache.SetPropertie("FontScale", "1.3", "Propertie");
            Cache.SetPropertie("Xaml_Home", "<Home/>", "XamlCache");
            Cache.SetPropertie("Menu", "[]", "MenuCache");
            Assert.Contains("Xaml_Home", File.ReadAllText(Path.Combine(dir, "properties.json")));

            Cache.ClearPropertie();
            Assert.Null(Cache.GetPropertie("Xaml_Home"));
            Assert.Null(Cache.GetPropertie("Menu"));
            Assert.Equal("1.3", Cache.GetPropertie("FontScale"));

            Cache.RemovePropertieTypeAsync("Propertie").Wait();
            Assert.Equal("def", Cache.GetPropertie("FontScale", "def"));
        }
        finally { D.Delegate = saved; }
    }

    class FolderDelegate(string dir) : CommonDelegate
    {
        /// <summary>
        /// Maps every cache path into the temporary folder; a null folder or file name becomes
        /// empty.
        /// </summary>
        public override string FilePath(string d = null, string fileName = null) => Path.Combine(dir, d ?? "", fileName ?? "");
    }

    [Fact]
    public void EncryptedTextComesBackWithItsKey()
    {
        // Encrypting the same text twice gives different output, yet decrypting with the same key
        // returns the text.
        var secret = Common.Encrypt("admin123", "key-1");
        Assert.DoesNotContain("admin123", secret);
        Assert.NotEqual(secret, Common.Encrypt("admin123", "key-1"));
        Assert.Equal("admin123", Common.Decrypt(secret, "key-1"));
    }
}
