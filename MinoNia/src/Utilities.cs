/*
 * File and download helpers. HttpDownload streams a URL into a temporary file in a "temp" folder
 * beside the target and moves it into place only after the whole body has been read. It deletes
 * the target first, so after a call the target exists only if that download completed. Failures
 * inside its try block return false instead of throwing.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace MinoNia
{
    class Utilities
    {
        public static string ReadFileAsString(string path)
        {
            // OpenOrCreate creates an empty file when the path is missing, so the call then
            // returns "" and leaves that empty file behind.
            FileStream fs = new FileStream(path, FileMode.OpenOrCreate);
            StreamReader sr = new StreamReader(fs);
            string str = sr.ReadToEnd();
            sr.Close();
            fs.Close();
            return str;
        }

        public static void EnsureDirectory(string dir)
        {
            // CreateDirectory also creates any missing parent folders, and does nothing if the
            // folder already exists.
            Directory.CreateDirectory(dir);
        }

        public static void EnsureFile(string path, string defaultContent = "")
        {
            // An existing file is never overwritten; defaultContent is written only when the file
            // is created.
            EnsureDirectory(System.IO.Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                File.WriteAllText(path, defaultContent);
            }
        }

        public async static Task<bool> HttpDownload(string url, string path)
        {
            // For example, the path "C:\app\data\contents.xml" downloads first to
            // "C:\app\data\temp\contents.xml.temp".
            string tempPath = Path.GetDirectoryName(path) + @"\temp";
            Directory.CreateDirectory(tempPath);  //创建临时文件目录
            string tempFile = tempPath + @"\" + Path.GetFileName(path) + ".temp";  //临时文件
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);    //存在则删除
            }
            // These deletes run outside the try block, so an error here throws to the caller
            // instead of returning false.
            if (File.Exists(path))
            {
                File.Delete(path);    //存在则删除
            }

            FileStream fs = null;
            HttpWebResponse response = null;
            try
            {
                // Append on a file that was just deleted starts from zero length.
                fs = new FileStream(tempFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                //创建下载文件的请求
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                //发送请求并获取相关回应数据
                response = await request.GetResponseAsync() as HttpWebResponse;
                Stream responseStream = response.GetResponseStream();

                byte[] bArr = new byte[1024];
                // Reads in 1024-byte chunks until ReadAsync returns 0 at the end of the stream.
                int size = await responseStream.ReadAsync(bArr, 0, bArr.Length);
                while (size > 0)
                {
                    fs.Write(bArr, 0, size);
                    size = await responseStream.ReadAsync(bArr, 0, bArr.Length);
                }
                fs.Close();
                responseStream.Close();

                // The move happens only after the whole body has been written and the temp stream
                // closed.
                File.Move(tempFile, path);  //下载完成后，重命名临时文件为目标文件
                return true;
            }
            catch(Exception)
            {
                // A partial temp file stays on disk after a failure; the next call for the same
                // path deletes it at the start.
                fs?.Close();
                response?.Close();
                return false;
            }

        }
    }
}
