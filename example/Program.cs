// Uploads the file given as the first argument, lists, downloads and deletes it, printing each result.
using System;
using System.IO;
using Sellerix.Bundles.AWS.S3;

var key = ConfigSettings.GetStringFromAppSetting("AWSLink") + "/" +
          ConfigSettings.GetStringFromAppSetting("AWSBucketName") + "/" + Path.GetFileName(args[0]);

using (var stream = File.OpenRead(args[0]))
{
    Console.WriteLine($"Uploaded {key}: {Client.TryUploadFile(stream, key)}");
}
Console.WriteLine("Listed: " + string.Join(", ", Client.GetFiles("")));
Console.WriteLine($"Downloaded {Client.DownloadFiles(key).Length} bytes");
Console.WriteLine($"Deleted: {Client.TryDeleteFile(key)}");
