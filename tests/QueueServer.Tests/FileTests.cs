/*
 * Exercises the server's file endpoints over HTTP. Upload posts a fixed image as a multipart form
 * with routing fields and a Basic credential, and each test then reads the outcome back through
 * another endpoint, keyed by the info number it passed. The first two tests fetch the stored image
 * by id and by folder path. The last two check that a numeric file name is kept as the stored name
 * and that a name of zero is refused with its error text kept. The database and upload folder
 * persist across tests, so each test uses its own info number to avoid reading another test's
 * result.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static QueueServer.Tests.Server;

namespace QueueServer.Tests
{
    public class FileTests
    {
        /// <summary>A 3 x 2 red PNG.</summary>
        static readonly byte[] Png = System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==");

        /// <summary>
        /// Sends one multipart POST to the given action and returns only the status code. info is
        /// the number under which the server's result is later read back through uploadresult or
        /// SelectError. after is sent as ExAftrUpld; the tests set it to 1 only for uploads named
        /// by a number.
        /// </summary>
        static HttpStatusCode Upload(string action, int info, int after, string fileName)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            // The file name goes both into a form field and onto the file part. The table, folder
            // and database fields match the photos/queueserver/images folder that the retrieve
            // test reads back.
            foreach (var field in new[] { ("ExAftrInfo", info.ToString()), ("ExAftrUpld", after.ToString()), ("ImageTable", "images"), ("SaveFolder", "photos"), ("Database", "queueserver"), ("FileName", fileName) })
                form.Add(new StringContent(field.Item2), field.Item1);
            // The file part carries the same PNG bytes that the later assertions compare byte for
            // byte.
            form.Add(new ByteArrayContent(Png), "file", fileName);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, action) { Content = form };
            // Basic authentication is the user:password pair encoded as UTF-8 and then as base64.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
            // .Result blocks until the response arrives, which keeps the test synchronous.
            return Client.SendAsync(request).Result.StatusCode;
        }

        [Fact]
        public void AnUploadedImageComesBackWithItsSizeAndBytes()
        {
            Assert.Equal(HttpStatusCode.OK, Upload("uploadfile", 901, 0, "t.png"));
            // The upload result for info 901 is the new image id as a JSON string. Parsing it and
            // trimming the quotes leaves the bare number that is spliced into the GetFile request.
            string imageId = JToken.Parse(Post("uploadresult", "901").Item2).ToString().Trim('"');
            string file = "{\"SaveFolder\":\"photos\",\"Database\":\"queueserver\",\"ImageTable\":\"images\",\"ImageId\":" + imageId + ",\"FileName\":\"t.png\"}";
            // GetFile answers a three-element array: the width 3 and height 2 as strings, then the
            // file bytes as base64.
            Assert.Equal(new JArray("3", "2", System.Convert.ToBase64String(Png)).ToString(), JArray.Parse(Post("GetFile", file).Item2).ToString());
            // downloadfile is expected to answer exactly the same body as GetFile.
            Assert.Equal(Post("GetFile", file).Item2, Post("downloadfile", file).Item2);
            Assert.Equal("\"true\"", Post("GetRetrieveFile", file).Item2);
            // An id with no stored image gives a JSON null from GetFile and the string "false"
            // from GetRetrieveFile, not an error status.
            Assert.Equal("null", Post("GetFile", file.Replace("\"ImageId\":" + imageId, "\"ImageId\":999999")).Item2);
            Assert.Equal("\"false\"", Post("GetRetrieveFile", file.Replace("\"ImageId\":" + imageId, "\"ImageId\":999999")).Item2);
        }

        [Fact]
        public void RetrieveFileSendsTheFileAsAnAttachment()
        {
            Assert.Equal(HttpStatusCode.OK, Upload("Upload", 902, 0, "r.png"));
            // The Upload action stores its result where SelectError reads it, so the id comes from
            // SelectError 902 rather than from uploadresult.
            string imageId = JToken.Parse(Post("SelectError", "902").Item2).ToString().Trim('"');
            // The stored file is named by the image id plus .png, inside the folder built from
            // folder, database and table joined by slashes.
            HttpResponseMessage response = Client.PostAsync("retrievefile", new StringContent("{\"SaveFolder\":\"photos/queueserver/images\",\"FileName\":\"" + imageId + ".png\"}")).Result;
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal(Png, response.Content.ReadAsByteArrayAsync().Result);
            // Only the body is checked here: for a missing file it holds the file-not-found text.
            Assert.Contains("Could not find file", Post("retrievefile", "{\"SaveFolder\":\"photos\",\"FileName\":\"none.png\"}").Item2);
        }

        [Fact]
        public void AnUploadNamedByANumberIsKeptUnderItsOwnName()
        {
            // With after set to 1 and the name 57.png, the result is "57" and the bytes are
            // written to the upload path under the original name, not under an id.
            Assert.Equal(HttpStatusCode.OK, Upload("uploadfile", 905, 1, "57.png"));
            Assert.Equal("\"57\"", JToken.Parse(Post("uploadresult", "905").Item2).ToString());
            Assert.Equal(Png, File.ReadAllBytes(Conn.UploadPath + "57.png"));
        }

        [Fact]
        public void AnUploadNamedZeroIsRefusedWithItsErrorKept()
        {
            // Zero is refused: the status is 400 and the result kept under 903 is the text " >
            // 0.png". SelectError for 904, which no test writes, answers an empty string.
            Assert.Equal(HttpStatusCode.BadRequest, Upload("uploadfile", 903, 1, "0.png"));
            Assert.Equal("\" > 0.png\"", JToken.Parse(Post("uploadresult", "903").Item2).ToString());
            Assert.Equal("\"\"", JToken.Parse(Post("SelectError", "904").Item2).ToString());
        }
    }
}
