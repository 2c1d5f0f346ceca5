/*
 * Downloads every image listed in a range of paged JSON API responses into a folder, naming each
 * file from its timestamp and message. Main walks the pages, reads each response through
 * Json.NET's dynamic objects and builds a file name with the help of ToFileNamePart. It then tries
 * each download up to three times and sets the saved file's last-write time to the image
 * timestamp.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;

namespace TwitPic_Exporter
{
    class Program
    {
        static void Main(String[] args)
        {
            String api_url = "http://api.twitpic.com/2/users/show.json?username=exampleuser&page=";
            int pages = 134;
            // GetParent plus .Parent climbs two levels above the working directory, and the
            // trailing slash lets names be appended directly.
            String output_path = Directory.GetParent(Directory.GetCurrentDirectory()).Parent.FullName + "/exported_images/";

            // Pages 37 through 134 inclusive are requested, one JSON document per page.
            for (var i = 37; i <= pages; ++i)
            {
                Console.WriteLine("page " + i);
                String json = new WebClient().DownloadString(api_url+i);
                dynamic dynObj = JsonConvert.DeserializeObject(json);

                foreach (var image in dynObj["images"])
                {
                    String short_id = image["short_id"];
                    String text = image["message"];
                    // The slash becomes a fraction slash so it cannot act as a path separator.
                    // Percent becomes %25 so the unescape below restores a literal percent: "50%
                    // off" becomes "50%25 off", then "50% off", then "50%-off".
                    text = text.Replace('/', '⁄');
                    text = text.Replace("%", "%25");
                    String type = image["type"];
                    type = ToFileNamePart(type);
                    String short_id_name = ToFileNamePart(short_id);
                    var timestamp = Convert.ToDateTime(image["timestamp"]);
                    String url = "http://twitpic.com/show/full/" + short_id;
                    String filename = Uri.UnescapeDataString(text).Replace(" ", "-").ToLower();
                    foreach (char invalidc in Path.GetInvalidFileNameChars())
                    {
                        filename = filename.Replace(invalidc, '-');
                    }
                    // An empty message falls back to the image id.
                    if( filename.Equals("") ) filename = short_id_name;
                    // This gives names like "20140101-120000_my-photo".
                    filename = timestamp.ToString("yyyyMMdd-HHmmss") + "_" + filename;
                    // On a name clash the id is appended once; this existing file is checked only
                    // once.
                    if (File.Exists(output_path + filename + "." + type)) filename = filename + "-" + short_id_name;
                    filename = filename + "." + type;
                    Console.WriteLine(filename);
                   
                    
                    // try download 3 times
                    bool success = false;
                    int attempt = 0;
                    while (!success && attempt < 3)
                    {
                        try
                        {
                            // A fresh WebClient is created on every attempt.
                            new WebClient().DownloadFile(url, output_path + filename);
                            // set the last write time to the image timestamp
                            if (File.Exists(output_path + filename))
                                File.SetLastWriteTime(output_path + filename, timestamp);
                            success = true;
                        }
                        catch (WebException)
                        {
                            // Wait ten seconds before retrying; after three failed attempts the
                            // image is skipped and reported below.
                            Thread.Sleep(10000);
                            attempt++;
                        }
                    }
                    if (!success) Console.Error.WriteLine("failed to download " + filename + " from " + url);
                }
            }
        }

        private static String ToFileNamePart(String value)
        {
            // A null value is returned unchanged.
            if (value == null) return value;
            foreach (char invalidc in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalidc, '-');
            }
            return value;
        }
    
    }
}
