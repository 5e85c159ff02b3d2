/*
 * Wraps an HTTP face-recognition API whose base URL and key come from configuration. Register and
 * recognize load image bytes from a local path or an http(s) URL through GetFileBytesAsync, post
 * them as multipart form data and return the raw response body. The other two calls issue GETs,
 * and the image call also writes the downloaded bytes into a configured folder. Each request
 * builds a fresh client that carries the x-api-key header. Every public method catches all
 * exceptions, logs them and returns null, so null is the only failure signal callers see.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace JalbeRel.Helpers
{
    public  class FaceRecognitionHelper
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly string _baseUrl;
        private readonly string _apiKey;
        private readonly ILogger<FaceRecognitionHelper> _logger;
        private readonly string _apiBaseFolder;
        private readonly string _imageDefaultFolder;

        public FaceRecognitionHelper(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<FaceRecognitionHelper> logger)
        {
            _httpClientFactory = httpClientFactory;
            // A missing BaseUrl or ApiKey throws while the helper is constructed, so the error
            // surfaces when the helper is first resolved rather than on the first request.
            _baseUrl = configuration["FaceRecognition:BaseUrl"] ?? throw new ArgumentNullException("Base URL is missing");
            _apiKey = configuration["FaceRecognition:ApiKey"] ?? throw new ArgumentNullException("API Key is missing");
            _logger = logger;
            // Both folder settings default to empty, and Path.Combine drops an empty part. With
            // API_BASE_FOLDER unset, images are saved under the batch folder alone, relative to
            // the process working directory.
            _apiBaseFolder = configuration["ImageStorage:API_BASE_FOLDER"] ?? string.Empty;
            _imageDefaultFolder = configuration["ImageStorage:BATCH_USER_PARTICIPANTS_FOLDER"] ?? string.Empty;
        }

        private HttpClient CreateClient()
        {
            // A new client per call means the header is added once to a fresh header collection
            // and never piles up across requests.
            var client = _httpClientFactory.CreateClient();
            client.DefaultRequestHeaders.Add("x-api-key", _apiKey);
            return client;
        }

        private static string GetContentType(string fileName)
        {
            // GetExtension returns an empty string for names without a dot, which falls to the
            // octet-stream default. Lower-casing makes "FACE.JPG" map to image/jpeg.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            return extension switch
            {
                ".jpg" or ".pjp" or ".jpeg" or ".jfif" or ".pjpeg" => "image/jpeg",
                ".png" or ".apng" => "image/png",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".heic" => "image/heic",
                ".avif" => "image/avif",
                ".bmp"  => "image/bmp",
                _ => "application/octet-stream"
            };
        }

        private async Task<byte[]> GetFileBytesAsync(string imagePath)
        {
            if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Backslashes become forward slashes, so paths built with Windows separators still
                // form a usable URL.
                var normalizedUrl = imagePath.Replace("\\", "/");
                _logger.LogInformation("Downloading remote file: {FilePath}", normalizedUrl);

                // This assigns a process-wide static setting, not one scoped to this download.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // This is a plain client, not one from the factory, so the API key header is not
                // sent to the remote image host. It is disposed when the method returns, and it
                // allows 120 seconds for the transfer.
                using var downloadClient = new System.Net.Http.HttpClient();
                downloadClient.Timeout = TimeSpan.FromSeconds(120);
                // GetByteArrayAsync throws on a non-success status, and the calling method's catch
                // turns that into a null result.
                var bytes = await downloadClient.GetByteArrayAsync(normalizedUrl);
                _logger.LogInformation("Downloaded {Length} bytes successfully from remote URL.", bytes.Length);
                return bytes;
            }
            else
            {
                _logger.LogInformation("Reading local file: {FilePath}", imagePath);
                // A missing or unreadable file throws here, and the public caller catches it in
                // the same way.
                return await File.ReadAllBytesAsync(imagePath);
            }
        }

        public async Task<string?> RegisterFaceAsync(string imagePath, string name, int? userId = null)
        {
            try
            {
                _logger.LogInformation("RegisterFaceAsync called with ImagePath: {ImagePath}, Name: {Name}, UserId: {UserId}", imagePath, name, userId);

                var fileBytes = await GetFileBytesAsync(imagePath);
                // The query string is cut and separators are normalized before the name is taken.
                // For example, "dir\sub\face.png?sig=1" becomes "dir/sub/face.png" and then
                // "face.png". On Linux a backslash is not a separator, so without the Replace the
                // whole path would become the name.
                var fileName = Path.GetFileName(imagePath.Split('?')[0].Replace("\\", "/"));

                using var content = new MultipartFormDataContent();
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(fileName));
                // The file goes in a form part named "image", and its file name is sent with it.
                content.Add(fileContent, "image", fileName);

                // userId is optional: when it is null, the form has no userId part at all rather
                // than an empty one.
                if (userId.HasValue)
                {
                    content.Add(new StringContent(userId.Value.ToString()), "userId");
                }

                content.Add(new StringContent(name), "name");

                // The path is appended with a leading slash, so a BaseUrl ending in "/" yields a
                // double slash in the request.
                var response = await CreateClient().PostAsync($"{_baseUrl}/register", content);

                // A non-success status does not throw here. Instead the error body is logged and
                // null is returned, the same value an exception produces.
                if (response.IsSuccessStatusCode)
                {
                    var responseBodyStr = await response.Content.ReadAsStringAsync();

                    _logger.LogInformation("Successfully registered face: {Name}, UserId: {UserId}, Response: {Response}",
                        name, userId, responseBodyStr);
                    return responseBodyStr;
                }

                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to register face: {Name}, UserId: {UserId}. Response: {Response}, StatusCode: {StatusCode}",
                    name, userId, errorContent, response.StatusCode);

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in RegisterFaceAsync for Name: {Name}, UserId: {UserId}, ImagePath: {ImagePath}",
                    name, userId, imagePath);
                return null;
            }
        }

        public async Task<string?> RecognizeFacesAsync(string imagePath)
        {
            try
            {
                var fileBytes = await GetFileBytesAsync(imagePath);
                var fileName = Path.GetFileName(imagePath.Split('?')[0].Replace("\\", "/"));

                using var content = new MultipartFormDataContent();
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(fileName));
                // Unlike registration, the image goes in a part named "groupPhoto", and no name or
                // userId is sent.
                content.Add(fileContent, "groupPhoto", fileName);

                var response = await CreateClient().PostAsync($"{_baseUrl}/recognize", content);
                // A non-success status throws HttpRequestException here, so failed recognitions
                // reach the catch block and return null with the exception logged.
                response.EnsureSuccessStatusCode();

                if (response.IsSuccessStatusCode)
                {
                    var responseBodyStr = await response.Content.ReadAsStringAsync();
                    _logger.LogInformation("Recognize Faces Response: {Response}", responseBodyStr);
                    return responseBodyStr;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Cannot recognize face from photo");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to recognize faces.");
                return null;
            }
        }

        /// <summary>
        /// Although the return type is non-nullable, this method returns null on any failure, so
        /// callers must check for it.
        /// </summary>
        public async Task<string> GetImageAsync(string imagePath)
        {
            try
            {
                var response = await CreateClient().GetAsync($"{_baseUrl}/images/{imagePath}");
                response.EnsureSuccessStatusCode();

                var imageBytes = await response.Content.ReadAsByteArrayAsync();
                _logger.LogInformation("Successfully retrieved image: {ImagePath}", imagePath);

                // An empty body is treated as a failure, and nothing is written to disk.
                if (imageBytes == null || imageBytes.Length == 0)
                {
                    _logger.LogError("Failed to download image: " + imagePath);
                    return null!;
                }

                // Get file name & path
                string folderPath = Path.Combine(_apiBaseFolder, _imageDefaultFolder);
                // Only the last segment of imagePath names the saved file. So "a/b/pic.jpg" and
                // "c/pic.jpg" both land as pic.jpg, and the later download overwrites the earlier
                // one.
                string fileName = Path.GetFileName(imagePath); 
                string fullSavePath = Path.Combine(folderPath, fileName);

                // Ensure the directory exists
                Directory.CreateDirectory(folderPath);

                // Save image
                await File.WriteAllBytesAsync(fullSavePath, imageBytes);

                _logger.LogInformation("Image saved: " + fullSavePath);
                // The returned path leaves out the base folder and uses forward slashes. For
                // example, folder "uploads\batch" and "pic.jpg" give "uploads/batch/pic.jpg", a
                // path relative to API_BASE_FOLDER.
                return Path.Combine(_imageDefaultFolder, fileName).Replace("\\", "/");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get image.");
                return null!;
            }
        }

        public async Task<string?> GetUserPhotosAsync(int userId, int page = 1, int size = 10)
        {
            try
            {
                // page and size default to 1 and 10 and pass into the query unchecked. The
                // response body is returned unparsed.
                var response = await CreateClient().GetAsync($"{_baseUrl}/user-photos/{userId}?page={page}&size={size}");
                response.EnsureSuccessStatusCode();

                var responseBodyStr = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("Get User Photos Response: {Response}", responseBodyStr);
                return responseBodyStr;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get user photos.");
                return null;
            }
        }
    }
}
