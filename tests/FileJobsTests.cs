/*
 * Exercises the file upload, download and delete endpoints over HTTP. Upload posts a multipart
 * form and parses the JSON answer. Each test then checks that answer, the bytes the server left
 * under the run's resource folder, and the matching download or delete call. Stored paths carry a
 * yyyyMMdd day folder, so every check rebuilds that folder from Today.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

public class FileJobsTests
{
    static readonly string Resource = Path.Combine(Api.Run, "resource");
    /// <summary>
    /// Taken once, in local time, when the class loads; it must match the day folder the server
    /// picks for each upload.
    /// </summary>
    static readonly string Today = DateTime.Now.ToString("yyyyMMdd");

    static JObject Upload(string method, byte[] bytes, params string[] fields)
    {
        using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
        using (var form = new MultipartFormDataContent())
        {
            // fields alternates names and values, so an odd count throws on fields[i + 1].
            for (int i = 0; i < fields.Length; i += 2) form.Add(new StringContent(fields[i + 1]), fields[i]);
            // The part's own file name is always upload.bin; the stored name comes from the Name
            // field, as the report.xlsx path checked below shows.
            form.Add(new ByteArrayContent(bytes), "file", "upload.bin");
            string body = client.PostAsync(Api.Url + method, form).Result.Content.ReadAsStringAsync().Result;
            return JObject.Parse(Api.Text(body));
        }
    }

    [Fact]
    public void UploadWebErp_file_comes_back_from_downloadWebErp_and_is_gone_after_deleteWebErp()
    {
        // A GUID makes the content unique, so the byte comparison proves that this very upload
        // came back.
        byte[] bytes = Encoding.UTF8.GetBytes("报表 " + Guid.NewGuid());
        var up = Upload("uploadWebErp", bytes, "Name", "report.xlsx", "Module", "finance");
        Assert.Equal("上传成功", (string)up["msg"]);
        string urlpath = "finance/" + Today + "/report.xlsx";
        Assert.EndsWith("/resource/WebErpFile/" + urlpath, (string)up["data"]);

        string user = "files:" + Guid.NewGuid();
        // Download and delete require Basic auth, so the same base64 credential goes into the
        // Authorization table first and into the request header below.
        Api.Sql("cynotix", "INSERT INTO [Authorization]([Authorization]) VALUES (@a)", "@a", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
        using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Api.Url + "downloadWebErp?urlpath=" + Uri.EscapeDataString(urlpath));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            req.Content = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");
            var resp = client.SendAsync(req).Result;
            Assert.Equal(bytes, resp.Content.ReadAsByteArrayAsync().Result);
            // The content type follows the .xlsx extension of the stored name.
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", resp.Content.Headers.ContentType.MediaType);
        }

        Func<string, string, JObject> delete = (file, auth) => JObject.Parse(Api.Text(Api.Send("deleteWebErp", "ModuleFile=" + Uri.EscapeDataString(file), "application/x-www-form-urlencoded", auth).body));
        // Without credentials, delete answers code 400 and the file stays, as the next check
        // shows.
        Assert.Equal(400, (int)delete(urlpath, null)["code"]);
        Assert.True(File.Exists(Path.Combine(Resource, "WebErpFile", "finance", Today, "report.xlsx")));
        Assert.Equal("删除成功", (string)delete(urlpath, user)["msg"]);
        Assert.False(File.Exists(Path.Combine(Resource, "WebErpFile", "finance", Today, "report.xlsx")));
        // A path that climbs out with .. is refused with the invalid-path message.
        Assert.StartsWith("文件路径无效", (string)delete("../../Web.config", user)["msg"]);
    }

    [Fact]
    public void UploadWebErp_refuses_a_program_or_page_and_keeps_nothing()
    {
        // Both names are refused, including the upper-case EXE.
        foreach (string name in new[] { "tool.EXE", "page.aspx" })
        {
            var up = Upload("uploadWebErp", new byte[] { 1 }, "Name", name, "Module", "it");
            Assert.Equal(400, (int)up["code"]);
            Assert.StartsWith("不允许上传的文件类型", (string)up["msg"]);
        }
        // A refused upload must not even create its module folder.
        Assert.False(Directory.Exists(Path.Combine(Resource, "WebErpFile", "it")));
    }

    [Fact]
    public void UploadWXimg_lands_under_todays_folder_and_deleteWXimg_removes_it()
    {
        string name = "wx" + Guid.NewGuid().ToString("N");
        var up = Upload("uploadWXimg", new byte[] { 0xFF, 0xD8, 0xFF }, "Name", name);
        Assert.Equal("上传成功", (string)up["msg"]);
        // The server adds .jpg to Name and keeps the bytes unchanged under WXuploadImg and today's
        // folder.
        string file = Path.Combine(Resource, "WXuploadImg", Today, name + ".jpg");
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, File.ReadAllBytes(file));

        // Delete needs only the Name and removes today's file.
        var del = JObject.Parse(Api.Text(Api.Call("deleteWXimg", "Name", name).body));
        Assert.Equal("删除成功", (string)del["msg"]);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void RawTest_takes_a_raw_body()
    {
        // rawTest accepts a body that is not a form and still answers the upload success message.
        var re = JObject.Parse(Api.Text(Api.Send("rawTest", "raw bytes").body));
        Assert.Equal("上传成功", (string)re["msg"]);
    }
}
