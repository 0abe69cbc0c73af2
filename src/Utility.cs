/*
 * Static helpers that query available memory through WMI, locate javaw.exe from the Java registry
 * keys under HKLM, Base64-encode text, and make simple HTTP GET and JSON POST calls. The methods
 * share no state of their own; InitJavaPath writes its result into Properties.Settings.Default and
 * saves it there. HttpGet turns every exception into an empty string. PostJson returns
 * "#ERR+"-prefixed strings for failures while getting the response, but errors raised while
 * sending the body reach the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using static System.Windows.Forms.MessageBox;
using System.Management;

namespace Obneza
{
    internal class Utility
    {
        /// <summary>
        /// Sums AvailableMBytes over every instance the WMI class returns. If WMI or parsing fails,
        /// the error is traced and whatever was summed before the failure is returned, which is 0
        /// if nothing was read.
        /// </summary>
        public static long FreeMem2048()
        {
            /**
             *RAM检测与分配代码
             *
             */
            long freeMem = 0;
            try
            {
                ManagementClass mc = new ManagementClass("Win32_PerfFormattedData_PerfOS_Memory");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    freeMem += long.Parse(mo.Properties["AvailableMBytes"].Value.ToString());
                }
                moc.Dispose();
                mc.Dispose();
            }
            catch (Exception mexp)
            {
                Trace.TraceError("**获取可用内存时出错");
                Trace.TraceError(mexp.ToString());
            }

            // Caps the result in megabytes, so 6000 available gives 2048 and 1500 gives 1500.
            return freeMem > 2048 ? 2048 : freeMem;
        }

        /// <summary>
        /// Tries the three registry roots in order and reads JavaHome from the first version subkey
        /// that GetSubKeyNames returns. A root with no JavaHome shows an error box and the search
        /// moves on to the next root. The final not-found box appears whenever no root yields a
        /// path, even if a bad-install box was already shown.
        /// </summary>
        public static void InitJavaPath()
        {
            string[] regJavaPath =
            {
                @"SOFTWARE\JavaSoft\Java Runtime Environment",
                @"SOFTWARE\JavaSoft\Java Development Kit",
                @"SOFTWARE\JavaSoft\JDK"
            };

            foreach (string regLoc in regJavaPath)
            {
                RegistryKey rsk = Registry.LocalMachine.OpenSubKey(regLoc);
                if (rsk != null && rsk.SubKeyCount > 0)
                {
                    string[] verKeys = rsk.GetSubKeyNames();
                    RegistryKey verKey = rsk.OpenSubKey(verKeys.First());
                    object javaPath = verKey.GetValue("JavaHome");
                    verKey.Close();
                    if(javaPath!=null)
                    {
                        // Persists the full path to bin\javaw.exe under the found JavaHome so
                        // later runs can read it from settings.
                        Properties.Settings.Default.javaPath = javaPath.ToString() + "\\bin\\javaw.exe";
                        Properties.Settings.Default.Save();
                        Trace.TraceInformation("++搜索到Java路径：" + Properties.Settings.Default.javaPath);
                        Show("已发现JRE/JDK的安装，javaw.exe路径在" + Properties.Settings.Default.javaPath + "。"
                            , "JavaFound", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        rsk.Close();
                        return;
                    }
                    else
                    {
                        Show("计算机上存在无效的JRE/JDK安装，请尝试手动指定javaw.exe文件的位置。"
                             , "BadJavaInformation", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }                   
                }
                // Also closes roots that had no subkeys or no JavaHome; the null-conditional
                // handles roots that OpenSubKey could not find.
                rsk?.Close();
            }
            Trace.TraceWarning("**搜索Java路径时不成功");
            Show("未发现您的计算机上有安装JRE，请安装后再试。"
                            , "NoJavaInstalled", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        public static string B64En(string str)// Base64编码，采用utf8编码方式
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        public static string HttpGet(string Url, string postDataStr)
        {
            try
            {
                // The "?" is added only when postDataStr is non-empty, so "a=1" produces Url +
                // "?a=1" and "" leaves Url unchanged.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + (postDataStr == "" ? "" : "?") + postDataStr);
                request.Method = "GET";
                request.ContentType = "text/html;charset=UTF-8";
                request.Timeout = 10000;

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream myResponseStream = response.GetResponseStream();
                StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.UTF8);
                string retString = myStreamReader.ReadToEnd();
                myStreamReader.Close();
                myResponseStream.Close();
                request.Abort();
                return retString;
            }
            catch (Exception exp)
            {
                (exp as WebException)?.Response?.Close();
                return "";
            }
        }

        /// <summary>
        /// Sends json as a UTF-8 body with an 80-second timeout.
        /// </summary>
        public static string PostJson(string url, string json)
        {
            Encoding encoding = Encoding.UTF8;
            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(url);
            myRequest.Method = "POST";
            myRequest.ContentType = "application/json";
            myRequest.Timeout = 80000;
            // The body is written before the try, so exceptions from opening or writing the
            // request stream propagate instead of becoming "#ERR+" strings.
            Stream requestStream = myRequest.GetRequestStream();
            StreamWriter streamWriter = new StreamWriter(requestStream, encoding);
            streamWriter.Write(json);
            streamWriter.Flush();
            streamWriter.Close();
            requestStream.Close();
            // 获取服务器返回的response
            HttpWebResponse myResponse;
            Stream myResponseStream;
            StreamReader myStreamReader;
            try
            {
                myResponse = (HttpWebResponse)myRequest.GetResponse();
            }
            catch (WebException wexp)
            {
                // For HTTP error statuses the WebException carries the response. With no response,
                // as for a timeout or name-resolution failure, the exception message is returned
                // instead.
                myResponse = (HttpWebResponse)wexp.Response;
                if (myResponse == null)
                {
                    return "#ERR+" + wexp.Message;
                }
                // A 403 returns the code followed by the server's body, e.g. "#ERR+403" plus the
                // text. Other statuses return only the code, e.g. "#ERR+500".
                if (myResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                    myResponseStream = myResponse.GetResponseStream();
                    myStreamReader = new StreamReader(myResponseStream, encoding);
                    string responseErr = myStreamReader.ReadToEnd();
                    myResponseStream.Close();
                    myStreamReader.Close();
                    return "#ERR+" + (int)myResponse.StatusCode + responseErr;
                }

                int statusCode = (int)myResponse.StatusCode;
                myResponse.Close();
                return "#ERR+" + statusCode;
            }
            catch(Exception exc)
            {
                return "#ERR+" + exc.Message;
            }
            // Success path: reads the whole body as UTF-8 and returns it unchanged.
            myResponseStream = myResponse.GetResponseStream();
            myStreamReader = new StreamReader(myResponseStream, encoding);
            string retString = myStreamReader.ReadToEnd();
            myResponseStream.Close();
            myStreamReader.Close();

            myRequest.Abort();
            return retString;
        }

    }
}
