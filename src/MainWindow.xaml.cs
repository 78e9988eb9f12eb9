/*
 * Acts as a self-updater window: on first render it fetches a remote XML version file, exits
 * unless launched with the expected caller argument, shows the remote changelog, and starts an
 * AltoHttp download of a zip into a temp folder under the startup path. Progress events update the
 * size, speed and percentage labels. On completion the zip is extracted, and the new copies of
 * files the running updater uses are renamed aside. The extracted tree is then moved over the
 * install folder, the player is launched, and the temp files are removed before the process exits.
 * The netData field, filled once by GetNetData, supplies every URL and version number the render
 * handler uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using AltoHttp;
using System.Net;
using System.Text;
using System.Xml;

namespace update_ap
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

        }
        /// <summary>
        /// Twelve remote settings in the slot order set by GetNetData; every slot is "-1" when the
        /// XML could not be read, and a slot stays null when its element is absent.
        /// </summary>
        String[] netData;
        /// <summary>
        /// Kept as a field so the progress handler can read TotalBytesReceived while the download
        /// runs.
        /// </summary>
        private HttpDownloader downloader;
        private void Window_Activated(object sender, EventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            label4.Content = " ";  //清空程序说明
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        { 
            // 读取线上配置文件
            try
            {
                netData = GetNetData();
                if (Array.TrueForAll(netData, s => s == "-1"))  //线上配置文件读取失败时全为 -1
                {
                    // Throwing here routes the all-"-1" result into the same catch as a real
                    // exception, so both cases show the network error and end the process.
                    throw new WebException();
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("网络异常！！");
                // Exit ends the process at once, so nothing below runs without configuration data.
                Environment.Exit(0);
            }

            // InputArgu[0] must be the caller token; InputArgu[1], read below, is the passed-in
            // version or "-1".
            if (ProgramWPF.InputArgu[0] != "BlackBird-Player")  //检验调用者是否为播放器
            {
                Environment.Exit(0);
            }

            // The temp folder receives both the downloaded zip and the extracted package.
            if (!System.IO.Directory.Exists(System.Windows.Forms.Application.StartupPath + "\\temp"))
            {
                System.IO.Directory.CreateDirectory(System.Windows.Forms.Application.StartupPath + "\\temp");
            }

            //获取更新日志
            try
            {
                // Slot 9 holds the updatelog_web text; any failure, including a null slot or an
                // HTTP error, falls back to a fixed message instead of stopping the update.
                textBox.Text = GetHttpWebRequest(netData[9].Trim());
                
            }
            catch (Exception)
            {
                textBox.Text = "读取更新日志文件失败";
            }

            // Slot 6 holds the download_on text.
            string url = netData[6]; //在线更新方式


            //线上完整包版本不低于传入的版本时，改用2号通道
            if (Convert.ToInt32(netData[10].Trim()) >= Convert.ToInt32(ProgramWPF.InputArgu[1].Trim()) && ProgramWPF.InputArgu[1] != "-1")
            {
                // Example: version_in_all "120" and passed-in "118" gives 120 >= 118, so the
                // download_on_all URL is used; a passed-in "-1" always keeps the download_on URL.
                url = netData[11];  //2号通道
            }

            
            string filepath = System.Windows.Forms.Application.StartupPath + "\\temp\\update.zip";

            downloader = new HttpDownloader(url, filepath);
            // It's also possible to get progress percentage, received bytes, etc. as a property
            downloader.ProgressChanged += Downloader_ProgressChanged;
            // After the last chunk arrives, we can get the notification easily
            downloader.DownloadCompleted += Downloader_DownloadCompleted;
            downloader.ErrorOccured += Downloader_ErrorOccured;
            downloader.Start();

        }

        /// <summary>
        /// Only reports the error; the window stays open and no retry is made here.
        /// </summary>
        private void Downloader_ErrorOccured(object sender, ErrorEventArgs e)
        {
            System.Windows.MessageBox.Show("下载异常");
        }

        private void Downloader_DownloadCancelled(object sender, EventArgs e)
        {
            System.Windows.MessageBox.Show("下载取消");
        }

        /// <summary>
        /// Runs the install in a fixed order: extract, set aside the updater's own files, move the
        /// tree over the install folder, start the player, then delete the extracted copy and the
        /// zip before exiting.
        /// </summary>
        private void Downloader_DownloadCompleted(object sender, EventArgs e)
        {
            // Speed is reset because no further progress event will update it.
            label2.Content = "下载速度：0 KB/S";
            //下载成功操作   解压缩后 替换本体文件  退出自身 启动播放器 并退出update.exe
            ZipHelper zipHelper = new ZipHelper();
            string filename = System.Windows.Forms.Application.StartupPath + "\\temp\\update.zip";


            // Extracting into temp puts the package under temp\ inside its top folder, which is
            // the path the following steps expect.
            zipHelper.UnZip(filename, System.Windows.Forms.Application.StartupPath + "\\temp");
            //需要处理自更新问题

            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\update-ap.exe")
              && File.Exists(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\update-ap.exe"))
            {
                // This executable and its two libraries are in use by the running process;
                // renaming their new copies to .temp makes MoveFolder place them beside the
                // running files instead of deleting and replacing those. A leftover .temp in the
                // install folder is removed first.
                if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\update-ap.exe.temp"))
                {
                    File.Delete(System.Windows.Forms.Application.StartupPath + "\\update-ap.exe.temp");
                }
                File.Move(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\update-ap.exe", System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\update-ap.exe.temp");
            }

            // Same set-aside step for the download library.
            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\AltoHttp.dll")
              && File.Exists(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\AltoHttp.dll"))
            {
                if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\AltoHttp.dll.temp"))
                {
                    File.Delete(System.Windows.Forms.Application.StartupPath + "\\AltoHttp.dll.temp");
                }
                File.Move(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\AltoHttp.dll", System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\AltoHttp.dll.temp");
            }

            // Same set-aside step for the zip library.
            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\ICSharpCode.SharpZipLib.dll")
              && File.Exists(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\ICSharpCode.SharpZipLib.dll"))
            {
                if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\ICSharpCode.SharpZipLib.dll.temp"))
                {
                    File.Delete(System.Windows.Forms.Application.StartupPath + "\\ICSharpCode.SharpZipLib.dll.temp");
                }
                File.Move(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\ICSharpCode.SharpZipLib.dll", System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player\\ICSharpCode.SharpZipLib.dll.temp");

            }


            // Moves every file, overwriting same-named ones, but leaves the emptied source folders
            // behind for DeleteFolder2 to remove.
            MoveFolder(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player", System.Windows.Forms.Application.StartupPath);
            this.Hide();


            System.Diagnostics.Process player = new System.Diagnostics.Process();
            try
            {
                player.StartInfo.FileName = System.Windows.Forms.Application.StartupPath + "\\BlackBird-Player.exe";
                // A failed launch only shows a message; cleanup and exit still follow.
                player.Start();
            }
            catch
            {
                System.Windows.MessageBox.Show("启动播放器失败,请手动启动..");
            }
            DeleteFolder2(System.Windows.Forms.Application.StartupPath + "\\temp\\BlackBird-Player");
            System.IO.File.Delete(System.Windows.Forms.Application.StartupPath + "\\temp\\update.zip");
            this.Close();
            Environment.Exit(0);
        }
        /// <summary>
        /// Recursively moves a tree: each file is moved after any same-named target is deleted, and
        /// each subfolder is handled by a recursive call into the matching destination subfolder.
        /// Source folders are not deleted. A missing source throws DirectoryNotFoundException, and
        /// a failed CreateDirectory is rethrown as a plain Exception.
        /// </summary>
        public static void MoveFolder(string sourcePath, string destPath)
        {
            if (Directory.Exists(sourcePath))  //如果存在源文件夹
            {
                if (!Directory.Exists(destPath)) //如果不存在目标文件夹
                {
                    //目标目录不存在则创建

                    try
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("创建目标目录失败：" + ex.Message);
                    }
                }
                //直接移动文件
                List<string> files = new List<string>(Directory.GetFiles(sourcePath));  //移动文件

                files.ForEach(c =>
                {
                    // Example: source temp\pkg\a.dll with destPath app gives app\a.dll.
                    string destFile = Path.Combine(destPath, Path.GetFileName(c));

                    if (System.IO.File.Exists(destFile))
                    {
                        // File.Move throws when the target already exists, so the target is
                        // deleted first.
                        System.IO.File.Delete(destFile);
                    }
                    File.Move(c, destFile);
                }); 


                //递归调用移动文件夹
                 List<string> folders = new List<string>(Directory.GetDirectories(sourcePath));

                folders.ForEach(c => {
                    string destDir = Path.Combine(destPath, Path.GetFileName(c));
                    MoveFolder(c, destDir);
                }); 

            }
            else
            {
                throw new DirectoryNotFoundException("源目录不存在！");
            }

        }

        private void Downloader_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Bytes become KB by dividing by 1024 and switch to MB above 1000 KB. Example:
            // 2,097,152 bytes gives 2048 KB, which is over 1000, so 2 MB is shown; 512,000 bytes
            // stays at 500 KB.
            double dfilesize = downloader.TotalBytesReceived * 1.0 / 1024;
            if (dfilesize > 1000)
            {
                dfilesize = dfilesize / 1024;
                label3.Content = "文件大小：" + Math.Round(dfilesize, 2).ToString() + " MB";
            }
            else
            {
                label3.Content = "文件大小：" + Math.Round(dfilesize, 2).ToString() + " KB";
            }
            // Speed follows the same KB/MB rule, computed from the event's bytes-per-second value.
            double dspeed = e.SpeedInBytes * 1.0 / 1024;
            if (dspeed > 1000)
            {
                dspeed = dspeed / 1024;
                label2.Content = "下载速度：" + Math.Round(dspeed, 2).ToString() + " MB/S";
            }
            else
            {
                label2.Content = "下载速度：" + Math.Round(dspeed, 2).ToString() + " KB/S";
            }

            label.Content = "下载进度：" + e.Progress.ToString() + " %";
        }

        /// <summary>
        /// Closing the window by any route ends the whole process, stopping any download still
        /// running.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            this.Hide();
            this.Close();
            Environment.Exit(0);
        }

        /// <summary>
        /// Deletes the contents of dir but not dir itself; every failure is swallowed, so entries
        /// that cannot be removed stay without notice.
        /// </summary>
        private void DeleteFolder(string dir)
        {
            foreach (string d in Directory.GetFileSystemEntries(dir))
            {
                if (File.Exists(d))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(d);
                        // Read-only files are reset to Normal because File.Delete refuses
                        // read-only files.
                        if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                            fi.Attributes = FileAttributes.Normal;
                        File.Delete(d); //直接删除其中的文件                       
                    }
                    catch
                    {

                    }
                }
                else
                {
                    try
                    {
                        DirectoryInfo d1 = new DirectoryInfo(d);
                        // Recursion happens only when the subfolder directly holds files; the
                        // non-recursive Directory.Delete then needs the folder empty, or the catch
                        // skips it.
                        if (d1.GetFiles().Length != 0)
                        {
                            DeleteFolder(d1.FullName);////递归删除子文件夹
                        }
                        Directory.Delete(d);
                    }
                    catch
                    {

                    }
                }
            }

        }

        /// <summary>
        /// Deletes a tree: files directly under dir are deleted with read-only cleared, and
        /// subfolders are emptied through DeleteFolder and removed recursively. Finally dir itself
        /// is removed with the recursive flag, which clears anything left. Unlike DeleteFolder,
        /// errors reach the caller.
        /// </summary>
        public void DeleteFolder2(String dir)
        {
            foreach (string d in Directory.GetFileSystemEntries(dir))
            {
                if (File.Exists(d))
                {
                    FileInfo fi = new FileInfo(d);
                    if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        fi.Attributes = FileAttributes.Normal;
                    File.Delete(d); //直接删除其中的文件
                }
                else
                    DeleteFolder(d);////递归删除子文件夹
                Directory.Delete(d, true);
            }

            Directory.Delete(dir, true);
        }
        /// <summary>
        /// Loads the remote version XML and copies the text of each known child of the software
        /// root into a fixed slot. The window reads slots 6 download_on, 9 updatelog_web, 10
        /// version_in_all and 11 download_on_all. Unknown elements are ignored, and a repeated
        /// element keeps its last value. Any exception while loading or reading, including a
        /// missing software root, sets all twelve slots to the "-1" value that the caller tests
        /// for.
        /// </summary>
        public string[] GetNetData() //获取网络数据
        {
            string[] a = new string[12];
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(@"https://updates.example/download/teleplayer/version.xml");

                XmlNode node = xDoc.SelectSingleNode("software");

                //获取software下所有的子节点
                XmlNodeList nodelist = node.ChildNodes;
                foreach (XmlNode n in nodelist)
                {
                    if ("version_in".Equals(n.Name))
                    {
                        a[0] = n.InnerText;
                    }
                    else if ("version_out".Equals(n.Name))
                    {
                        a[1] = n.InnerText;
                    }
                    else if ("getlivesource".Equals(n.Name))
                    {
                        a[2] = n.InnerText;
                    }
                    else if ("help_online".Equals(n.Name))
                    {
                        a[3] = n.InnerText;
                    }
                    else if ("updatelog".Equals(n.Name))
                    {
                        a[4] = n.InnerText;
                    }
                    else if ("download_web".Equals(n.Name))
                    {
                        a[5] = n.InnerText;
                    }
                    else if ("download_on".Equals(n.Name))
                    {
                        a[6] = n.InnerText;
                    }
                    else if ("connection".Equals(n.Name))
                    {
                        a[7] = n.InnerText;
                    }
                    else if ("update_range".Equals(n.Name))
                    {
                        a[8] = n.InnerText;
                    }
                    else if ("updatelog_web".Equals(n.Name))
                    {
                        a[9] = n.InnerText;
                    }
                    else if ("version_in_all".Equals(n.Name))
                    {
                        a[10] = n.InnerText;
                    }
                    else if ("download_on_all".Equals(n.Name))
                    {
                        a[11] = n.InnerText;
                    }
                }
            }
            catch (Exception)
            {
                a[0] = "-1";
                a[1] = "-1";
                a[2] = "-1";
                a[3] = "-1";
                a[4] = "-1";
                a[5] = "-1";
                a[6] = "-1";
                a[7] = "-1";
                a[8] = "-1";
                a[9] = "-1";
                a[10] = "-1";
                a[11] = "-1";
                return a;
            }
            return a;
        }
        /// <summary>        
        /// 获取远程HTML        
        /// </summary>        
        /// <returns></returns>        
        private string GetHttpWebRequest(string url)
        {
            // Returns the body decoded as UTF-8 regardless of the response charset; a malformed or
            // null url throws here, and GetResponse throws WebException on HTTP error statuses,
            // both left to the caller.
            Uri httpURL = new System.Uri(url);
            HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(httpURL);
            httpReq.UserAgent = "User-Agent:Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705";
            httpReq.Accept = "*/*";
            httpReq.KeepAlive = true;
            httpReq.Headers.Add("Accept-Language", "zh-cn,en-us;q=0.5");
            using (HttpWebResponse httpResp = (HttpWebResponse)httpReq.GetResponse())
            using (System.IO.Stream respStream = httpResp.GetResponseStream())
            using (System.IO.StreamReader respStreamReader = new System.IO.StreamReader(respStream, Encoding.GetEncoding("utf-8")))
            {
                string html = respStreamReader.ReadToEnd();
                respStreamReader.Close();
                respStream.Close();
                httpResp.Close();
                return html;
            }
        }
    }
}
