/*
 * Runs an installer bootstrap: it rejects Windows versions older than Vista, picks the 64-bit or
 * 32-bit MSI package by which one sits next to the executable, and refuses a package whose bitness
 * differs from the OS. A named mutex stops a second copy from running. The matching Visual C++
 * runtime is then installed, and SetSettingIni detects Tomcat, PostgreSQL and the PostgreSQL ODBC
 * driver, writing per-user environment variables and a per-user registry subtree. The main package
 * is then run through msiexec with a verbose log in the temp folder, and ClearSetting removes
 * those variables and keys afterwards. Main releases the mutex before each return and before
 * rethrowing the exceptions it catches.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using proskeSetup.Properties;
using Microsoft.Win32;
using System.Xml;
using System.Text.RegularExpressions;

namespace proskeSetup
{
    /// <summary>
    /// Holds the bootstrap flow in Main and the detection helpers it calls; there are no fields, so
    /// all state passes through user environment variables and HKCU registry values.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // ** Windows XP 制御 **
            if (Environment.OSVersion.Version.Major < 6)
            {
                MessageBox.Show("業務管理システム「進助」は、 Windows Vista または Windows Server 2008 以降でインストールできます。",
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // ** 64bit判定 **
            bool os64 = false;
            try
            {
                // ProgramFiles(x86) is defined only on 64-bit Windows, even when this process runs
                // as 32-bit, so its presence identifies the OS bitness rather than the process
                // bitness.
                string programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                if (programFilesX86 != null && !String.Empty.Equals(programFilesX86))
                {
                    os64 = true;
                }
            }
            catch (Exception)
            {
                throw;
            }

            // --- （状態）OS=x64 or x86

            // --- setupファイルの選択

            // ** 64bit版 **
            bool is64;
            string setupFile;

            // The 64-bit package is preferred whenever its file exists; otherwise the 32-bit path
            // is chosen without checking that it exists, so a missing 32-bit file surfaces only
            // when msiexec runs.
            setupFile = Application.StartupPath + "\\" + Settings.Default.SetupFile64;
            if (File.Exists(setupFile))
            {
                is64 = true;
            }
            // ** 32bit版 **
            else
            {
                setupFile = Application.StartupPath + "\\" + Settings.Default.SetupFile;
                is64 = false;
            }

            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);


            // --- 32bit版を64bitOSへインストールしようとした場合エラー
            if (!is64 && os64)
            {
                // Together with the branch below, this allows only matching pairs: a 64-bit
                // package on a 64-bit OS, or a 32-bit package on a 32-bit OS.
                MessageBox.Show("業務管理システム「進助」(32bit版)は、64bit のオペレーションシステムへインストールできません。",
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // --- 64bit版を32bitOSへインストールしようとした場合エラー
            else if (is64 && !os64)
            {
                MessageBox.Show("業務管理システム「進助」(64bit版)は、32bit のオペレーションシステムへインストールできません。",
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // ** 複数起動抑止 **
            Mutex mutex = new Mutex(false, "GARLARIA_Proske_Inst_Proc");
            // A zero timeout makes WaitOne return at once, so a second launch shows the message
            // and exits instead of waiting for the running setup.
            if (!mutex.WaitOne(0, false))
            {
                MessageBox.Show("インストールの実行中です。");
                return;
            }

            // ** 一時ファイルの作成 **
            string tempPath = Environment.GetEnvironmentVariable("temp");
            // The yyyyMMddHHmmss stamp gives each run started in a different second its own log
            // file in the temp folder.
            string logFileName = "garlaria_proske_setup_" +
                DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            string logFilePath = Path.Combine(tempPath, logFileName);


            // ** VisualC++2010 再配布プログラムのインストール **
            ProcessStartInfo vp = new ProcessStartInfo();
            // The runtime redistributable is chosen by package bitness and is expected beside the
            // executable.
            if (is64)
            {
                vp.FileName = Application.StartupPath + "\\vcredist_x64.exe";
            }
            else
            {
                vp.FileName = Application.StartupPath + "\\vcredist_x86.exe";
            }
            // The switches make the redistributable show progress without prompting and suppress
            // any reboot; WaitForExit makes the runtime install finish before detection and the
            // main MSI begin.
            vp.Arguments = "/passive /norestart";
            vp.Verb = "runas"; //管理者として実行
            vp.UseShellExecute = false;
            try
            {
                // 起動
                Process p = Process.Start(vp);
                // プロセス終了まで待機
                p.WaitForExit();
            }
            catch (Exception)
            {
                // The mutex is owned by this thread, so it is released here before the failure
                // leaves Main.
                mutex.ReleaseMutex();
                throw;
            }

            // ** 環境変数を設定 **
            try
            {
                // This must run before the main msiexec launch because the environment variables
                // and registry values it writes are meant for that package.
                SetSettingIni(os64, is64);
            }
            catch (WarningException)
            {
                // WarningException comes only from the user declining the ODBC driver, so the
                // partial settings are removed before the setup stops.
                ClearSetting();
                MessageBox.Show("処理を中止しました。");
                mutex.ReleaseMutex();
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.StackTrace);

                mutex.ReleaseMutex();
                throw e;
            }

            // ** 業務管理システム「進助」のインストール **
            ProcessStartInfo psi = new ProcessStartInfo();
            // msiexec is taken from the system folder; /i installs the chosen package and /l*vx
            // writes a verbose log, with extra debugging output, to the temp file.
            psi.FileName = system + "\\msiexec.exe";
            psi.Arguments = "/i \"" + setupFile + "\" /l*vx \"" + logFilePath + "\"";
            psi.Verb = "runas"; //管理者として実行
            psi.UseShellExecute = false;
            try
            {
                // 起動
                Process p = Process.Start(psi);
                // プロセス終了まで待機
                p.WaitForExit();
            }
            catch (Exception)
            {
                mutex.ReleaseMutex();
                throw;
            }

            // ** 環境変数設定後始末 **
            ClearSetting();
            // The mutex is released only after ClearSetting, so another copy cannot start while
            // the variables and registry keys are still being removed.
            mutex.ReleaseMutex();
            return;
        }


        /// <summary>
        /// Fills the user environment variables and HKCU\Software\garlaria\proske\{Tomcat,Pgsql}
        /// for the MSI. It throws WarningException if the user refuses the ODBC driver install.
        /// </summary>
        static void SetSettingIni(bool os64, bool is64)
        {
            // 初期化
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_TOMCAT_MIN_VER, "", EnvironmentVariableTarget.User);

            // Tomcat存在確認
            if (ExistTomcat(os64))
            {
                // 存在する場合

                // フラグ切替
                Environment.SetEnvironmentVariable(
                    Const.ENVKEY_TOMCAT_EXIST, "1", EnvironmentVariableTarget.User);

                // Tomcat選択フォームを起動させる
                SelectTomcatForm stf = new SelectTomcatForm();
                // The Tomcat exist flag is set to "1" just before this form runs; the free-port
                // defaults below are written only if the flag reads empty after it returns.
                stf.start();
            }
            else
            {
                // 存在しない場合

                // フラグ切替
                Environment.SetEnvironmentVariable(
                    Const.ENVKEY_TOMCAT_EXIST, "", EnvironmentVariableTarget.User);
            }

            // 値がセットされていない場合、Tomcat空き番号取得
            if (String.IsNullOrEmpty(
                Environment.GetEnvironmentVariable(Const.ENVKEY_TOMCAT_EXIST, EnvironmentVariableTarget.User)))
            {
                // The three ports move up together in steps of 10 until PortCollector reports none
                // of them. For example, if only 8080 is reported, the next pass tries 8090, 8019
                // and 8015 and stops there.
                int http = 8080;
                int ajp = 8009;
                int sd = 8005;
                PortCollector pc = new PortCollector();

                // ポート番号10刻みで判定
                while (pc.ContainsPort(http, PortCollector.TargetType.All)
                    || pc.ContainsPort(ajp, PortCollector.TargetType.All)
                    || pc.ContainsPort(sd, PortCollector.TargetType.All))
                {
                    http += 10;
                    ajp += 10;
                    sd += 10;
                }

                // 選択情報保管レジストリに設定
                // 初期化はされないので都度設定する
                RegistryKey userKey = Registry.CurrentUser;
                // CreateSubKey opens the key if it already exists. These values are strings,
                // whereas ExistTomcat stores detected ports as DWORDs under per-instance subkeys.
                RegistryKey tomcatKey = userKey.CreateSubKey("Software\\garlaria\\proske\\Tomcat");
                tomcatKey.SetValue("ServiceName",
                    "Tomcat7", RegistryValueKind.String);
                tomcatKey.SetValue("InstallPath",
                    "C:\\Tomcat7", RegistryValueKind.String);
                tomcatKey.SetValue("Port",
                    http.ToString(), RegistryValueKind.String);
                tomcatKey.SetValue("PortA",
                    ajp.ToString(), RegistryValueKind.String);
                tomcatKey.SetValue("PortSD",
                    sd.ToString(), RegistryValueKind.String);
            }


            // 初期化
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_PGSQL_MIN_VER, "", EnvironmentVariableTarget.User);
            // The minimum and maximum are cleared first, so a run that finds no qualifying
            // PostgreSQL leaves no stale version bounds from an earlier run.
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_PGSQL_MAX_VER, "", EnvironmentVariableTarget.User);

            // PostgreSQL存在確認
            if (ExistPgsql(os64, is64))
            {
                // 存在する場合

                // フラグ切替
                Environment.SetEnvironmentVariable(
                    Const.ENVKEY_PGSQL_EXIST, "1", EnvironmentVariableTarget.User);

                // PostgreSQL選択フォームを起動させる
                SelectPgsqlForm spf = new SelectPgsqlForm();
                // As with Tomcat, the default port search below runs only if the PostgreSQL exist
                // flag reads empty after this form returns.
                spf.start();
            }
            else
            {
                // 存在しない場合

                // フラグ切替
                Environment.SetEnvironmentVariable(
                    Const.ENVKEY_PGSQL_EXIST, "", EnvironmentVariableTarget.User);
            }

            // 値がセットされていない場合、PostgreSQL空き番号取得
            if (String.IsNullOrEmpty(
                Environment.GetEnvironmentVariable(Const.ENVKEY_PGSQL_EXIST, EnvironmentVariableTarget.User)))
            {
                // 未インストールの場合

                // ５４３２から空きポートを探す
                int port = 5432;
                // The search starts at 5432 and moves up by one until PortCollector no longer
                // reports the port, so it returns the first free port at or above 5432.
                PortCollector pc = new PortCollector();
                while (pc.ContainsPort(port, PortCollector.TargetType.All))
                {
                    port += 1;
                }

                // 選択情報保管レジストリに設定
                // 初期化はされないので都度設定する
                RegistryKey userKey = Registry.CurrentUser;
                RegistryKey pgsqlKey = userKey.CreateSubKey("Software\\garlaria\\proske\\Pgsql");
                pgsqlKey.SetValue("ServiceName",
                    "postgresql-" + (is64 ? "x64-" : "") + "9.2", RegistryValueKind.String);
                pgsqlKey.SetValue("InstallPath",
                    "C:\\PostgreSQL", RegistryValueKind.String);
                pgsqlKey.SetValue("Port",
                    port.ToString(), RegistryValueKind.String);
                pgsqlKey.SetValue("DataPath",
                    "C:\\PostgreSQL\\data", RegistryValueKind.String);
                pgsqlKey.SetValue("SuperUser",
                    "postgres", RegistryValueKind.String);

            }



            // ODBC存在確認
            if (!ExistOdbcPgsql(os64, is64)) {

                // インストールされていない場合

                // インストール確認
                DialogResult res = MessageBox.Show("PostgreSQLのODBCドライバがインストールされていません。インストールしますか？\n（「いいえ」を選択すると中断します）",
                    "確認", MessageBoxButtons.YesNo);

                // Yes installs the bundled driver; No throws WarningException, which Main handles
                // by clearing the settings and stopping.
                if (res == DialogResult.Yes)
                {
                    // ODBCドライバのインストール

                    string path = Application.StartupPath;
                    // For a 64-bit package this resolves to psqlodbc_x64\psqlodbc_x64.msi under
                    // the startup folder; otherwise it is psqlodbc_x86\psqlodbc.msi.
                    String fileName = Path.Combine(path, "psqlodbc_" + (is64 ? "x64" : "x86") + "\\psqlodbc"
                        + (is64 ? "_x64" : "") + ".msi");
                    ProcessStartInfo psi = new ProcessStartInfo();
                    // Unlike the main install, msiexec is given without a folder here and is
                    // resolved through the normal executable search.
                    psi.FileName = "msiexec.exe";
                    psi.Arguments = "/i \"" + fileName + "\" /passive /norestart";
                    psi.Verb = "runas"; //管理者として実行
                    psi.UseShellExecute = false;
                    try
                    {
                        // 起動
                        Process p = Process.Start(psi);
                        // プロセス終了まで待機
                        p.WaitForExit();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                else
                {
                    // 中断
                    throw new WarningException("ユーザーにより中断されました。");
                }
            }

            // 終了
            return;

        }


        /// <summary>
        /// Setting a user environment variable to an empty string deletes it. DeleteSubKeyTree
        /// throws if the key is missing, but on every path that reaches here SetSettingIni has
        /// already created the Tomcat subkey, through either ExistTomcat or the default-port
        /// branch.
        /// </summary>
        static void ClearSetting() {

            // セットした環境変数を削除する
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_TOMCAT_EXIST, "", EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_TOMCAT_MIN_VER, "", EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_PGSQL_EXIST, "", EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_PGSQL_MIN_VER, "", EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable(
                Const.ENVKEY_PGSQL_MAX_VER, "", EnvironmentVariableTarget.User);

            // レジストリの情報を削除する
            RegistryKey userKey = Registry.CurrentUser;
            userKey.DeleteSubKeyTree("Software\\garlaria\\proske");
        }


        /// <summary>
        /// tomcatの存在をチェックし、利用可能なバージョンを環境に保存する
        /// </summary>
        /// <returns>成功時：true 失敗時：false</returns>
        static bool ExistTomcat(bool os64)
        {

            // 真偽値初期化
            bool rtn = true;

            // HKEY_LOCAL_MACHINE
            RegistryKey localMachine = Registry.LocalMachine;

            // On a 64-bit OS both the Procrun check and the Tomcat key read Wow6432Node, where
            // Tomcat's 32-bit installer registers them.
            RegistryKey softwareKey = localMachine.OpenSubKey("SOFTWARE");
            // Tomcat counts as present only if both the Procrun key and the Tomcat key exist and
            // have subkeys. On a 64-bit OS both are read from Wow6432Node.
            RegistryKey procrun = null;

            if (os64)
            {
                // Windows（x64）
                // SOFTWARE\\Wow6432Node\\Apache Software Foundation\\Procrun 2.0
                procrun = softwareKey.OpenSubKey("Wow6432Node\\Apache Software Foundation\\Procrun 2.0");
            }
            else
            {
                // Windows（x86）
                // SOFTWARE\\Apache Software Foundation\\Procrun 2.0
                procrun = softwareKey.OpenSubKey("Apache Software Foundation\\Procrun 2.0");
            }


            // Procrunの確認
            if (procrun == null || procrun.GetSubKeyNames().Length == 0)
            {
                rtn = false;
            }
            else
            {
                // Tomcatの確認
                RegistryKey tomcatKey = softwareKey.OpenSubKey((os64 ? "Wow6432Node\\" : "") + "Apache Software Foundation\\Tomcat");
                if (tomcatKey == null || tomcatKey.GetSubKeyNames().Length == 0)
                {
                    rtn = false;
                }
                else
                {
                    // Tomcat導入済み

                    // フラグ切替
                    Boolean installed = false;

                    // バージョン確認用
                    decimal verNum;
                    // decimal.MaxValue is a sentinel, so the first qualifying version always
                    // replaces it.
                    decimal minVer = decimal.MaxValue;

                    // インストールされているすべてのバージョン分チェック
                    foreach (string ver in tomcatKey.GetSubKeyNames())
                    {
                        // Subkey names are version strings. For example, with subkeys "6.0", "7.0"
                        // and "8.5", each with instances, 6.0 is skipped and minVer ends at 7.0,
                        // which is saved as "7.0" because decimal keeps the parsed scale.
                        if (decimal.TryParse(ver, out verNum))
                        {
                            // インストールされているバージョンが指定バージョン以上の場合
                            if (new decimal(7) <= verNum)
                            {

                                // Only versions with at least one instance subkey count; a version
                                // key without instances leaves installed false and minVer
                                // unchanged.
                                RegistryKey tomcatInsKey = tomcatKey.OpenSubKey(ver);

                                // 使用可能なディレクトリ数を取得する
                                string[] instances = tomcatInsKey.GetSubKeyNames();
                                if (0 < instances.Length)
                                {

                                    // 最小バージョン確認
                                    if (verNum < minVer)
                                    {
                                        minVer = verNum;
                                    }

                                    RegistryKey userKey = Registry.CurrentUser;
                                    // Each detected instance gets its own subkey under the
                                    // per-user Tomcat key, holding its install path, version and
                                    // the ports read from its server.xml.
                                    RegistryKey createKey = userKey.CreateSubKey("Software\\garlaria\\proske\\Tomcat");

                                    // 全部ループで行くためtrueに
                                    installed = true;

                                    // server.xmlの中身取得

                                    foreach (string instance in instances)
                                    {
                                        // インスタンスフォルダ保持
                                        string installPath = (string)tomcatInsKey.OpenSubKey(instance).GetValue("InstallPath");


                                        // レジストリ書き込み1
                                        RegistryKey serviceKey = createKey.CreateSubKey(instance);
                                        serviceKey.SetValue("InstallPath",
                                            installPath, RegistryValueKind.String);
                                        serviceKey.SetValue("Version",
                                            tomcatInsKey.OpenSubKey(instance).GetValue("Version"), RegistryValueKind.String);


                                        // conf/server.xml読み込み

                                        // パス作成
                                        string tomcatServerXml = Path.Combine(installPath, @"conf\server.xml");

                                        // XML読み込み
                                        XmlDocument d = new XmlDocument();
                                        // A missing or unreadable server.xml throws out of
                                        // SetSettingIni, and Main then shows the stack trace,
                                        // releases the mutex and rethrows.
                                        d.Load(tomcatServerXml);

                                        // Server(AdditionalPort用)
                                        XmlNodeList adlList = d.SelectNodes("Server");
                                        // The port attribute of the root Server element is stored
                                        // as the DWORD PortSD, the same value name the
                                        // default-port branch fills from sd.
                                        serviceKey.SetValue("PortSD",
                                            int.Parse(adlList[0].Attributes["port"].Value), RegistryValueKind.DWord);


                                        // HTTP/AJP Connector
                                        XmlNodeList cnctrList = d.SelectNodes("Server/Service/Connector");
                                        // inst_port/inst_portA取得
                                        foreach (XmlNode p in cnctrList)
                                        {

                                            // Protocols beginning with "HTTP" (such as HTTP/1.1)
                                            // go to Port and those beginning with "AJP" go to
                                            // PortA. Any other connector writes nothing, and a
                                            // later connector of the same kind overwrites an
                                            // earlier one.
                                            if (p.Attributes["protocol"].Value.StartsWith("HTTP"))
                                            {
                                                // プロトコルがHTTPの場合
                                                serviceKey.SetValue("Port",
                                                    int.Parse(p.Attributes["port"].Value), RegistryValueKind.DWord);
                                            }
                                            else if (p.Attributes["protocol"].Value.StartsWith("AJP"))
                                            {
                                                // プロトコルがAJPの場合
                                                serviceKey.SetValue("PortA",
                                                    int.Parse(p.Attributes["port"].Value), RegistryValueKind.DWord);
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }

                    // If no version at or above 7 had an instance, the method returns false and no
                    // minimum version is published.
                    if (!installed)
                    {
                        // 未検出の場合
                        rtn = false;
                    }
                    else
                    {
                        // 保管用ディレクトリにセットできる最小バージョンを保存する
                        Environment.SetEnvironmentVariable(
                            Const.ENVKEY_TOMCAT_MIN_VER, minVer.ToString(),
                            EnvironmentVariableTarget.User);
                    }
                }
            }

            return rtn;
        }


        /// <summary>
        /// postgreSQLの存在をチェックし、保管用レジストリに書き込む
        /// </summary>
        /// <returns>成功時：true 失敗時：false</returns>
        static bool ExistPgsql(bool os64, bool is64)
        {

            bool rtn = true;

            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey softwareKey = localMachine.OpenSubKey("SOFTWARE");

            RegistryKey pgService;
            RegistryKey pgInstall;
            // When package and OS bitness match, the native registry view is read; otherwise the
            // Wow6432Node copies are used. The same rule applies to the ODBC lookup.
            if (os64 == is64)
            {
                pgService = softwareKey.OpenSubKey("PostgreSQL\\Services");
                pgInstall = softwareKey.OpenSubKey("PostgreSQL\\Installations");
            }
            else
            {
                pgService = softwareKey.OpenSubKey("Wow6432Node\\PostgreSQL\\Services");
                pgInstall = softwareKey.OpenSubKey("Wow6432Node\\PostgreSQL\\Installations");
            }
            // PostgreSQLの確認
            if (pgService == null || pgService.GetSubKeyNames().Length == 0)
            {
                rtn = false;
            }
            else
            {
                RegistryKey userKey = Registry.CurrentUser;
                // The per-user Pgsql key is created here even if no installation qualifies, so it
                // can exist while the method returns false.
                RegistryKey postgresqlKey = userKey.CreateSubKey("Software\\garlaria\\proske\\Pgsql");

                // PostgreSQL導入済み

                // フラグ切替
                Boolean installed = false;

                // バージョン確認用
                decimal verNum;
                decimal minVer = decimal.MaxValue;
                decimal maxVer = new decimal(0);
                // Only the leading digits.digits part of the version is compared. For example,
                // "9.2.4" becomes 9.2, while a value such as "10" without a dot gives an empty
                // match, fails TryParse and is skipped.
                Regex versionPattern = new Regex("^\\d+\\.\\d+");
                foreach (string name in pgInstall.GetSubKeyNames())
                {
                    RegistryKey pgIns = pgInstall.OpenSubKey(name);
                    // Installations and services are paired by subkey name, so the port comes from
                    // the service key that has the same name as the installation.
                    RegistryKey pgSvc = pgService.OpenSubKey(name);

                    // インストールされているバージョン
                    string insVer = (string)pgIns.GetValue("Version");
                    // 先頭数文字（数字.数字）のみを取得するよう変更
                    string compVer = versionPattern.Match(insVer).Value;
                    // Only versions at or above Const.PGSQL_MIN_VER are recorded; minVer and
                    // maxVer then hold the lowest and highest of those, for example 9.1 and 9.3
                    // when 9.1, 9.2 and 9.3 all qualify.
                    if (decimal.TryParse(compVer, out verNum))
                    {
                        // インストールされているバージョンが指定バージョン以上の場合
                        if (Const.PGSQL_MIN_VER <= verNum)
                        {

                            // 最小バージョン確認
                            if (verNum < minVer)
                            {
                                minVer = verNum;
                            }
                            // 最大バージョン確認
                            if (maxVer < verNum)
                            {
                                maxVer = verNum;
                            }

                            // 全部ループで行くためtrueに
                            installed = true;

                            // レジストリに書き込む
                            RegistryKey serviceKey = postgresqlKey.CreateSubKey(name);
                            serviceKey.SetValue("InstallPath",
                                pgIns.GetValue("Base Directory"), RegistryValueKind.String);
                            serviceKey.SetValue("Version",
                                pgIns.GetValue("Version"), RegistryValueKind.String);
                            // The port keeps the value kind of the source registry entry instead
                            // of a fixed kind.
                            serviceKey.SetValue("Port",
                                pgSvc.GetValue("Port"), pgSvc.GetValueKind("Port"));
                            serviceKey.SetValue("DataPath",
                                pgIns.GetValue("Data Directory"), RegistryValueKind.String);
                            serviceKey.SetValue("SuperUser",
                                pgIns.GetValue("Super User"), RegistryValueKind.String);
                        }
                    }

                }

                // Both bounds are published only when at least one installation qualified;
                // otherwise they stay at the empty values SetSettingIni wrote before this call.
                if (!installed)
                {
                    // 未検出の場合
                    rtn = false;
                }
                else
                {
                    // 保管用ディレクトリにセットできる最小バージョンを保存する
                    Environment.SetEnvironmentVariable(
                        Const.ENVKEY_PGSQL_MIN_VER, minVer.ToString(),
                        EnvironmentVariableTarget.User);
                    // 保管用ディレクトリにセットできる最大バージョンを保存する
                    Environment.SetEnvironmentVariable(
                        Const.ENVKEY_PGSQL_MAX_VER, maxVer.ToString(),
                        EnvironmentVariableTarget.User);
                }
            }

            return rtn;
        }

        /// <summary>
        /// Returns true only when the driver list holds the Unicode PostgreSQL driver for the
        /// package's bitness with the value "Installed"; the registry view is chosen the same way
        /// as in ExistPgsql.
        /// </summary>
        static bool ExistOdbcPgsql(bool os64, bool is64)
        {

            // 真偽値初期化
            bool rtn = false;

            // HKEY_LOCAL_MACHINE
            RegistryKey localMachine = Registry.LocalMachine;

            RegistryKey softwareKey = localMachine.OpenSubKey("SOFTWARE");
            RegistryKey odbcDrivers = null;

            if (os64 == is64)
            {
                // os64 and is64 or !os64 and !is64
                odbcDrivers = softwareKey.OpenSubKey("ODBC\\ODBCINST.INI\\ODBC Drivers");
            }
            else
            {
                odbcDrivers = softwareKey.OpenSubKey("Wow6432Node\\ODBC\\ODBCINST.INI\\ODBC Drivers");
            }

            Object val;
            if (is64)
            {
                // The 64-bit package looks for the "(x64)" driver name, and the 32-bit package
                // looks for the plain name.
                val = odbcDrivers.GetValue("PostgreSQL Unicode(x64)");
            }
            else
            {
                val = odbcDrivers.GetValue("PostgreSQL Unicode");
            }
            
            // A missing value gives null and any value other than "Installed" fails the
            // comparison, so either case returns false and leads SetSettingIni to offer the driver
            // install.
            if (val != null && "Installed".Equals(val))
            {
                rtn = true;
            }


            return rtn;
        }

    }
}
