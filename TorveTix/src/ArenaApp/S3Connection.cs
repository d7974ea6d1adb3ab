/*
 * Uploads a local file to an S3 bucket under the given key when the internet check reports a
 * connection, then deletes the local file once the upload returns. Upload errors are written to
 * Trace and swallowed, so callers get neither a result nor an exception.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using System;
using System.Diagnostics;
using System.IO;

namespace TorveTix.ArenaApp
{
    internal class S3Connection
    {
       

        public static async void UploadFile(string keyName,string filePath)
        {
            //check for internet connectivity
            if (!await GlobalFunctions.GetInternetStatusAsync())
            {
                // With no connection the method exits quietly and the file stays on disk.
                return;
            }

            string bucketName = "sessionstorageprod";
            // AWS credentials and region
            BasicAWSCredentials awsCredentials = new BasicAWSCredentials("YOUR_AWS_ACCESS_KEY_ID", "YOUR_AWS_SECRET_ACCESS_KEY");

            RegionEndpoint region = RegionEndpoint.USEast1;
            AmazonS3Client s3Client = new AmazonS3Client(awsCredentials, region);
            try
            {
                var transferUtility = new TransferUtility(s3Client);

                // Upload a file
                transferUtility.Upload(filePath, bucketName, keyName);
                Trace.WriteLine("Upload completed!");
                // This runs only if Upload did not throw, so a failed upload never removes the
                // source file.
                File.Delete(filePath);
            }
            catch (AmazonS3Exception ex)
            {
                // Both catch blocks only log, so the file remains and the failure is seen only
                // through Trace.
                Trace.WriteLine(string.Format("Error encountered on server. Message:'{0}' when writing an object", ex.Message));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Unknown encountered on server. Message:'{0}' when writing an object", ex.Message));
            }
        }
    }    
}
