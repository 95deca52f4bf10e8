/*
 * Runs a silent installer only on machines whose BIOS model name has a section with a Movie entry
 * in bat.sys; on any other machine it shows a warning in the user's UI language. If the product's
 * uninstall entry is absent, it installs the highest-numbered .msi found next to the executable.
 * If the entry is present, it kills the running app and saves its Startup value, then reinstalls
 * only when the file's number beats the installed version. Afterwards it polls the registry for
 * the install Path (shared through m_reg_path), waits for the executable's size to settle, copies
 * bat.sys, restores Startup, writes the version from bat.sys and relaunches the app if needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;       //MessageBox
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace PowerWiz_Install_AP_console
{
    class Program
    {
        #region api_parameter

        /// <summary>
        /// Reads one key from an INI-style file and returns the number of characters copied into
        /// sVal, not counting the terminator; when the key or section is missing it copies
        /// lpDefault instead.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW",
            SetLastError = true,
            CharSet = CharSet.Unicode, ExactSpelling = true,
            CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder sVal, int nSize, string lpFileName);

        /// <summary>
        /// Fills a SYS_INFO structure from native code, so the managed layout of SYS_INFO must
        /// match the native one byte for byte.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("AsBatInfo.dll", EntryPoint = "Sys_GetInformation")]
        public static extern void Sys_GetInformation(ref SYS_INFO _SysInfo);

        /// <summary>
        /// Returns a LANGID whose low 16 bits identify the UI language; Main compares these bits
        /// against 0404 and 0804.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern int GetUserDefaultUILanguage();

        #endregion api_parameter

        #region 自定義參數

        /// <summary>
        /// Install folder read from the Path registry value; file names are appended to it
        /// directly, so it is used as a prefix, and it is emptied when a registry wait times out.
        /// </summary>
        static string m_reg_path = "";

        #endregion 自定義參數
        static void Main(string[] args)
        {
            string str_model_name = "";
            // The model name serves as the section name in bat.sys, and only a model whose section
            // holds a non-empty Movie entry goes on to setup.
            str_model_name = my_get_bios_model_name();
            if (my_model_cmp(str_model_name))
            {
                my_setup();
            }
            else
            {
                string UI_language;

                // x8 gives eight hex digits and characters 4 to 7 are the low 16 bits, so
                // 0x00000404 becomes "0404" (Chinese, Taiwan); "0804" is Chinese, PRC, and any
                // other language gets the English text.
                UI_language = GetUserDefaultUILanguage().ToString("x8").Substring(4, 4);
                if (UI_language == "0404")  //TW
                {
                    MessageBox.Show("您的電腦不支援 " + "Instant On" + "功能，安裝程序將中斷結束。", "警告", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else if (UI_language == "0804")  //CN
                {
                    MessageBox.Show("您的电脑不支持" + "Instant On" + "功能，安装程序将中断结束。", "警告", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    MessageBox.Show("Your Computer doesn’t have the " + "Instant On" + " support built in.  The installation procedure is interrupted.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        #region setup執行程序

        static void my_setup()
        {
            string str_path = Application.StartupPath;
            string str_new_msi_file = "";
            int i_install_mode = 0;  //0-install , 1-re-install
            // Starts at 1, so a first-time install also launches the app at the end; on reinstall
            // it records whether a running instance was killed.
            int i_stop_exe = 1; //0-false , 1-true
            string str_oldReg = "0";
            string reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";
            string reg_name = "DisplayName";
            // GetValue yields null when the uninstall key is absent and "-999" when only
            // DisplayName is missing; both fail the match below and lead to a fresh install.
            string CheckisInstalled = (string)Microsoft.Win32.Registry.GetValue(reg_path, reg_name, "-999");

            //取得新的msi檔名
            str_new_msi_file = my_get_new_msi_filename();

            // An empty name means no numerically named .msi sits beside the executable, and then
            // nothing at all is done.
            if (str_new_msi_file.Trim().Length != 0)
            {
                //檢查AP 是否已安裝
                if (CheckisInstalled != "BRIVERIA PowerWiz")
                {
                    //沒有安裝過 ， 直接啟動msi安裝
                    my_install(str_new_msi_file);
                    i_install_mode = 0;
                }
                else
                {
                    i_install_mode = 1;
                    //判斷PowerWiz.exe 是否已啟動，若已啟動則關閉程序
                    if (My_stopAP_exe())
                    {
                        i_stop_exe = 1;
                    }
                    else
                    {
                        i_stop_exe = 0;
                    }

                    //保留startup設定
                    str_oldReg = my_GetRegValue();

                    //取得目前安裝的msi檔 和即將安裝的檔名 版本做比較（新版本大的do update,新版本小的do nothing）
                    if (My_check_msi_version(str_new_msi_file))
                    {
                        //解除安裝AP
                        My_uninstall();

                        //檢查PowerWiz reg 是否還存在
                        if (My_uninstall_check(100, 100))
                        {
                            //啟動msi安裝
                            Thread.Sleep(1000);
                            my_install(str_new_msi_file);
                        }
                    }
                }

                //檢查AP msi個人化程序是否在執行中
                m_reg_path = "";
                // Reached on every path, even when a reinstall was skipped because the package was
                // not newer; m_reg_path is emptied first because My_uninstall_check leaves it
                // null.
                if (My_registry_Wait(100, 100) && m_reg_path != null)
                {
                    //安裝個人化判斷 PowerWiz.exe檔 已經安裝完成
                    if (My_FileCopy_Wait(20, 100, m_reg_path + "PowerWiz.exe"))
                    {
                        // A failure in the copy is swallowed on its own, so the remaining steps
                        // still run.
                        try
                        {
                            //直接覆蓋bat.sys
                            try
                            {
                                File.Copy(str_path + "\\bat.sys", m_reg_path + "bat.sys", true);
                            }
                            catch
                            {
                            }

                            //還原startup設定
                            if (i_install_mode == 1)
                            {
                                // Writes back the Startup value read before the old version was
                                // uninstalled.
                                my_setRegValue(str_oldReg);
                            }

                            //ap install完成後，依據bat.sys裡面的版本label
                            //夜處存到reg registry_version
                            my_update_registry_version_by_bat_file();

                            //如果如果之前PowerWiz.exe是在開啟中狀態
                            //則重新啟動PowerWiz
                            if (i_stop_exe == 1)
                            {
                                My_checkAP_run();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        #endregion setup執行程序

        #region 判斷msi是否已安裝成功
        /// <summary>
        /// Waits for a file to stop growing: each pass sleeps p_preTime ms and, if the file exists,
        /// compares its size with the last one seen, succeeding on the first pass with no growth. A
        /// file that reaches 5000 bytes is recorded on one pass and confirmed on the next; a
        /// zero-length file succeeds on first sight. It gives up after p_int_timeOut + 1 passes,
        /// about 2 s with 20 and 100.
        /// </summary>
        static bool My_FileCopy_Wait(int p_preTime, int p_int_timeOut, string str_FilePath)
        {
            int ii;
            long last_file_size = 0;
            int i_retry_ok = 0;
            for (ii = 0; i_retry_ok == 0; ii++)
            {
                Thread.Sleep(p_preTime);
                if (System.IO.File.Exists(str_FilePath))
                {
                    FileInfo Info = new FileInfo(str_FilePath);
                    if (last_file_size < Info.Length)
                    {
                        last_file_size = Info.Length;
                    }
                    else
                    {
                        i_retry_ok = 1;
                    }
                }
                if (ii >= p_int_timeOut)
                {
                    break;
                }
            }
            if (i_retry_ok == 1)
                return true;
            else
                return false;
        }

        // return path on /SOFTWERE/...
        static bool My_registry_Wait(int p_preTime, int p_int_timeOut)
        {
            // Polls for the Path value under the native key, then under Wow6432Node, stores it in
            // m_reg_path and returns true; the break comes only once ii exceeds p_int_timeOut, so
            // there are at most p_int_timeOut + 2 sleeps, about 10.2 s with 100 and 100.
            int ii;
            int i_retry_ok = 0;
            string reg_path = "";
            string reg_name = "";
            string reg_value = "";
            for (ii = 0; i_retry_ok == 0; ii++)
            {
                Thread.Sleep(p_preTime);

                reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
                reg_name = "Path";
                reg_value = (string)Microsoft.Win32.Registry.GetValue(reg_path, reg_name, "-999");
                if (reg_value == "-999")
                {
                    reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIVERIA\PowerWiz";
                    reg_name = "Path";
                    reg_value = (string)Microsoft.Win32.Registry.GetValue(reg_path, reg_name, "-999");
                }

                // null means the key is missing and "-999" means the key exists without Path; only
                // a real string counts as found.
                if (reg_value != "-999" && reg_value != null)
                {
                    i_retry_ok = 1;
                    m_reg_path = reg_value;
                }

                if (ii > p_int_timeOut)
                {
                    m_reg_path = "";
                    break;
                }
            }
            if (i_retry_ok == 1)
                return true;
            else
                return false;
        }
        #endregion

        #region check 更新版本安裝

        /// <summary>
        /// Returns true only when the numeric .msi name exceeds AP_Version from the native key,
        /// which is taken as 1.0.0 when the value or the key is missing.
        /// </summary>
        static bool My_check_msi_version(string p_msi_filename)
        {
            int i_new_ver;
            int i_old_ver;
            string reg_path = "";
            string reg_name = "";
            string reg_value = "";

            //取得目前安裝的msi檔版本
            reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
            reg_name = "Path";
            string reg_installed_path = (string)Microsoft.Win32.Registry.GetValue(reg_path, reg_name, "-999");
            Thread.Sleep(500);

            reg_name = "AP_Version";
            reg_value = (string)Microsoft.Win32.Registry.GetValue(reg_path, reg_name, "1.0.0");
            if (reg_value == null)
            {
                reg_value = "1.0.0";
            }
            // Takes single digits at positions 0, 2 and 4, so AP_Version must look like d.d.d:
            // "1.2.3" gives 123, and 124.msi (124 > 123) triggers an update, while 130.msi against
            // "1.3.0" does not.
            i_old_ver = int.Parse(reg_value.Substring(0, 1)) * 100 + int.Parse(reg_value.Substring(2, 1)) * 10 + int.Parse(reg_value.Substring(4, 1));

            //取得即將安裝的檔名 版本
            i_new_ver = int.Parse(System.IO.Path.GetFileNameWithoutExtension(p_msi_filename));
            if (i_new_ver > i_old_ver)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region 關閉AP exe程序
        /// <summary>
        /// Kills only the first process with the application's name and returns true; returns false
        /// when no such process exists.
        /// </summary>
        static bool My_stopAP_exe()
        {
            bool return_value = false;
            Process[] process = Process.GetProcesses();//系统所有进程
            foreach (Process p in process)
            {
                if (p.ProcessName == "PowerWiz")
                {
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Kill();
                    return_value = true;
                    break;
                }
                else
                {
                    return_value = false;
                }
            }
            return return_value;
        }

        /// <summary>
        /// Starts the installed executable, waits 3 s, and starts it once more only if no process
        /// with that name is running by then, so it launches at most twice.
        /// </summary>
        static void My_checkAP_run()
        {
            bool return_value = false;
            for (int ii = 0; ii < 2; ii++)
            {
                if (ii == 0)
                {
                    Process.Start(m_reg_path + "PowerWiz.exe");
                }
                else
                {
                    Thread.Sleep(3000);
                    Process[] process = Process.GetProcesses();//系统所有进程
                    foreach (Process p in process)
                    {
                        if (p.ProcessName == "PowerWiz")
                        {
                            return_value = true;
                            break;
                        }
                    }
                    if (return_value)
                        break;
                    Process.Start(m_reg_path + "PowerWiz.exe");
                }
            }
        }

        #endregion

        #region 其他程序

        #region 自動尋找msi檔

        /// <summary>
        /// Looks only in this executable's directory and returns the full file name of the .msi
        /// whose base name parses as the largest integer above 0, so 120.msi wins over 95.msi;
        /// returns an empty string when none qualifies.
        /// </summary>
        static string my_get_new_msi_filename()
        {
            string str_msi_filename = "";
            string str_path = Application.StartupPath;
            int last_num = 0;
            string file_name = "";
            //找到最新的安裝檔
            DirectoryInfo TheFolder = new DirectoryInfo(str_path);

            FileInfo[] TheFiles = TheFolder.GetFiles();
            //遍历文件
            int i_num = 0;
            foreach (FileInfo NextFile in TheFiles)
            {
                // The comparison is case-sensitive, so an .MSI extension is not matched; names
                // such as setup.msi make int.Parse throw and are skipped.
                if (NextFile.Extension == ".msi")
                {
                    file_name = Path.GetFileNameWithoutExtension(NextFile.Name);
                    try
                    {
                        i_num = int.Parse(file_name);
                        if (last_num < i_num)
                        {
                            last_num = i_num;
                            str_msi_filename = NextFile.Name;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return str_msi_filename;
        }

        #endregion

        #region 解除安裝確認程序
        /// <summary>
        /// Succeeds once GetValue yields null, that is, when the native key is absent, or when it
        /// exists without Path and the Wow6432Node key is absent; m_reg_path is then left null, and
        /// it gives up after p_int_timeOut + 2 passes.
        /// </summary>
        static bool My_uninstall_check(int p_preTime, int p_int_timeOut)
        {
            int ii;
            int i_retry_ok = 0;
            string reg_path = "";
            string reg_name = "";
            string reg_value = "";
            for (ii = 0; i_retry_ok == 0; ii++)
            {
                Thread.Sleep(p_preTime);

                reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
                reg_name = "Path";
                reg_value = (string)Microsoft.Win32.Registry.GetValue(reg_path, reg_name, "-999");
                if (reg_value == "-999")
                {
                    reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIVERIA\PowerWiz";
                    reg_name = "Path";
                    reg_value = (string)Microsoft.Win32.Registry.GetValue(reg_path, reg_name, "-999");
                }

                if (reg_value == null)
                {
                    i_retry_ok = 1;
                    m_reg_path = reg_value;
                }

                if (ii > p_int_timeOut)
                {
                    m_reg_path = "";
                    break;
                }
            }
            if (i_retry_ok == 1)
                return true;
            else
                return false;
        }
        #endregion

        #region 安裝解除安裝程式

        //安裝程式
        static void my_install(string p_filename)
        {
            // Any failure to start the installer, such as a missing file, is swallowed, so the
            // outcome shows only through the registry.
            try
            {
                string str_path = Application.StartupPath;
                Process proc = new Process();
                proc.StartInfo.LoadUserProfile = true;
                proc.StartInfo.UseShellExecute = true;
                // Shell execute lets the .msi open through its file association, with /qn for no
                // UI and /norestart to block a reboot. It waits for the installer to finish, however
                // long it takes; the registry is polled afterwards.
                proc.StartInfo.FileName = str_path + "\\" + p_filename;
                proc.StartInfo.Arguments = "/qn /norestart";
                proc.Start();
                proc.WaitForExit();
            }
            catch
            {
            }
        }

        static void My_uninstall()
        {
            try
            {
                // Waits for msiexec to finish, however long it takes; My_uninstall_check then
                // confirms on the registry that the product is gone.
                System.Diagnostics.Process.Start("msiexec.exe", "/qn /norestart /uninstall {B2DB883F-1AF3-4BE6-BE04-710D9C556C44}").WaitForExit();
            }
            catch
            {
            }

        }

        #endregion

        #region build reg
        /// <summary>
        /// CreateSubKey opens the key or creates it under HKLM, which needs administrator rights;
        /// any failure is ignored.
        /// </summary>
        static void my_setRegValue(string p_Value)
        {
            try
            {
                //get key
                string subKey = @"SOFTWARE\BRIVERIA\PowerWiz";
                Microsoft.Win32.RegistryKey aimdir = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey);
                aimdir.SetValue("Startup", p_Value);
                aimdir.Close();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Returns the Startup string, "-999" when the key exists without it, or null when the key
        /// is missing; whatever it returns is later passed to my_setRegValue.
        /// </summary>
        static string my_GetRegValue()
        {
            string reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
            string reg_value = (string)Microsoft.Win32.Registry.GetValue(reg_path, "Startup", "-999");
            return reg_value;
        }
        #endregion

        #region 自動更新 DisplayVersion 版本號

        /// <summary>
        /// Reads key v of section [main] through the relative path .\bat.sys, where "xxx" marks it
        /// missing and skips all writes. Otherwise the value is written as DisplayVersion to the
        /// uninstall key and to the product key, twice, each pass after an 800 ms pause; an
        /// exception silently ends the remaining writes.
        /// </summary>
        static void my_update_registry_version_by_bat_file()
        {
            string subKey = "";
            StringBuilder temp = new StringBuilder(256);
            GetPrivateProfileString("main", "v", "xxx", temp, 256, ".\\bat.sys");
            string reg_value = temp.ToString();
            if (reg_value != "xxx")
            {
                try
                {
                    //build version into reg
                    for (int ii = 0; ii < 2; ii++)
                    {
                        Thread.Sleep(800);

                        //get key KEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}
                        subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";
                        Microsoft.Win32.RegistryKey aimdir = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey);
                        aimdir.SetValue("DisplayVersion", reg_value);
                        aimdir.Close();

                        //get key KEY_LOCAL_MACHINE\\SOFTWARE\\BRIVERIA\\PowerWiz
                        subKey = @"SOFTWARE\BRIVERIA\PowerWiz";
                        aimdir = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey);
                        aimdir.SetValue("DisplayVersion", reg_value);
                        aimdir.Close();
                    }
                }
                catch
                {
                }
            }
        }
        #endregion

        #endregion 其他程序

        #region bios model name轉換 比對

        static string my_get_bios_model_name()
        {
            string str_model_name = "";
            SYS_INFO stSysInfo = new SYS_INFO();
            Sys_GetInformation(ref stSysInfo);
            // Each of the 30 ushorts becomes two bytes, 60 in all, decoded as UTF-16; unused slots
            // stay as NUL characters, but the INI lookup reads the section name only up to the
            // first NUL.
            byte[] byte_model_name = new byte[stSysInfo.wszModelName.Length * 2];
            System.Buffer.BlockCopy(stSysInfo.wszModelName, 0, byte_model_name, 0, byte_model_name.Length);
            str_model_name = System.Text.Encoding.Unicode.GetString(byte_model_name);

            return str_model_name;
        }
        static bool my_model_cmp(string p_section)
        {
            StringBuilder str_VideoLink = new StringBuilder(255);
            // With an empty default, a missing section or key copies nothing and returns 0, so
            // only a non-empty Movie value passes.
            int i_length = GetPrivateProfileString(p_section, "Movie", "", str_VideoLink, 255, ".\\bat.sys");
            if (i_length > 0)
            { return true; }
            else
            { return false; }
        }

        #endregion
    }
}
