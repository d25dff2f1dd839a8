/*
 * Picks the Tomcat 7 Windows service that setup should use and records it under the current user's
 * registry key. start calls init, which reads a minimum version from a per-user environment
 * variable and collects each service subkey whose Version begins with "7.". start then uses the
 * single match, quietly takes a service named Tomcat7 when there are several, or shows this form
 * modally until the user confirms a row. The chosen entry goes through addRegTomcatInfo, which
 * copies its values onto the parent key and starts the service if it is stopped. With no match,
 * the user is asked whether to install Tomcat or abort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;

namespace proskeSetup
{
    public class SelectTomcatForm : Form
    {
        /// <summary>
        /// Set only when init finds a minimum version. While it is false, start does nothing and
        /// tomcatInfos stays null.
        /// </summary>
        private bool endInit;

        public SelectTomcatForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One service's settings, read from its registry subkey. porta and portsd are only carried
        /// through to be written back.
        /// </summary>
        struct TomcatInfo
        {
            public string serviceName;
            public string installPath;
            public int port;
            public int porta;
            public int portsd;
            public string version;
        }

        /// <summary>
        /// Opened under HKEY_CURRENT_USER. Each subkey is named after a service, while the chosen
        /// service's values are written onto this key itself.
        /// </summary>
        const string regPath = @"Software\garlaria\proske\Tomcat";

        private bool clickOK;
        private List<TomcatInfo> tomcatInfos;

        private IContainer components;
        private Panel panel1;
        private Label label1;
        private ListView listView1;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private Button button1;
         

        public void start()
        {
            init();
            if (this.endInit)
            {
                if (this.tomcatInfos.Count > 0)
                {//レジストリに保存されている

                    if (this.tomcatInfos.Count > 1)
                    {
                        //デフォルトのTomcat7がリストにあるかどうかを調べる
                        bool useDefault = false;
                        listView1.Items.Clear();

                        // Rows are added only until a Tomcat7 entry is met, so entries after it
                        // are never listed. Once that entry is found, no dialog appears and start
                        // ends after the loop.
                        foreach (var info in this.tomcatInfos)
                        {
                            //デフォルトのサービスがリストにあれば使用する
                            if ("Tomcat7".Equals(info.serviceName))
                            {
                                addRegTomcatInfo(info);
                                //レジストリに保存する
                                useDefault = true;
                                break;
                            }

                            ListViewItem listViewItem = new ListViewItem(
                                new string[] { 
                                    info.serviceName,
                                    info.port.ToString(),
                                    info.installPath
                                });
                            listViewItem.Tag = info;
                            listView1.Items.Add(listViewItem);
                        }


                        // The loop repeats ShowDialog until button1_Click sets DialogResult to OK,
                        // since the form offers no other way to confirm.
                        if (!useDefault)
                        {
                            //存在しないので選択させる
                            while (this.ShowDialog() != DialogResult.OK)
                            {

                            }
                            return;
                        }
                    }
                    else
                    {
                        addRegTomcatInfo(this.tomcatInfos[0]);
                        //Tomcatは存在するので、続行!!
                        return;
                    }
                }
                else
                {
                    // Yes leaves the loop. No leads to a second prompt, where Cancel aborts setup
                    // with a WarningException and OK asks the first question again. After the
                    // loop, the per-user existence variable is set to an empty value.
                    bool flag = true;
                    while (flag)
                    {
                        DialogResult result = MessageBox.Show("Tomcat7がありません。インストールしますか？", this.Text, MessageBoxButtons.YesNo);
                        if (result == DialogResult.Yes)
                        {
                            flag = false;
                        }
                        else if (MessageBox.Show("Tomcat8は推奨していません。「キャンセル」すると中断します。", this.Text, MessageBoxButtons.OKCancel) != DialogResult.OK)
                        {
                            throw new WarningException("ユーザーにより中断されました。");
                        }

                    }

                    //存在しないので
                    Environment.SetEnvironmentVariable(Const.ENVKEY_TOMCAT_EXIST, "", EnvironmentVariableTarget.User);
                    return;
                }
            }
        }

        /// <summary>
        /// Registry操作モード
        /// </summary>
        private void init()
        {
            // Without this value, init returns before building the list or setting endInit.
            String minVer = Environment.GetEnvironmentVariable(Const.ENVKEY_TOMCAT_MIN_VER, EnvironmentVariableTarget.User);
            if (string.IsNullOrEmpty(minVer))
            {
                return;
            }

            RegistryKey regKey = Registry.CurrentUser;
            RegistryKey regSubKey = regKey.OpenSubKey(regPath);

            this.tomcatInfos = new List<TomcatInfo>();

            // decimal.Parse treats "7" and "7.0" alike. Any other number leaves the list empty, so
            // start takes the not-found path, and a non-numeric value throws FormatException.
            if (decimal.Parse(minVer) == 7m)
            {
                //Tomcatの詳細を取得する
                foreach (string name in regSubKey.GetSubKeyNames())
                {
                    RegistryKey serviceKey = regSubKey.OpenSubKey(name);
                    var ver = (string)serviceKey.GetValue("Version");
                    // Only 7.x versions qualify. The int casts below expect the port values to be
                    // stored as DWORDs, while addRegTomcatInfo writes its copies as strings.
                    if (ver.StartsWith("7."))
                    {
                        var info = new TomcatInfo();
                        info.serviceName = name;
                        info.installPath = (string)serviceKey.GetValue("InstallPath");
                        info.port = (int)serviceKey.GetValue("Port");
                        info.porta = (int)serviceKey.GetValue("PortA");
                        info.portsd = (int)serviceKey.GetValue("PortSD");
                        info.version = ver;
                        this.tomcatInfos.Add(info);
                    }
                    serviceKey.Close();
                }

            }

            this.endInit = true;
        }

        /// <summary>
        /// Copies the service's values onto the regPath key, turning the ports into strings, then
        /// makes sure the service is running. The key is opened writable, so it must already exist.
        /// </summary>
        private void addRegTomcatInfo(TomcatInfo info)
        {
            RegistryKey regKey = Registry.CurrentUser;
            RegistryKey regSubKey = regKey.OpenSubKey(regPath, true);

            regSubKey.SetValue("ServiceName", info.serviceName, RegistryValueKind.String);
            regSubKey.SetValue("InstallPath", info.installPath, RegistryValueKind.String);
            regSubKey.SetValue("Port", info.port.ToString(), RegistryValueKind.String);
            regSubKey.SetValue("PortA", info.porta.ToString(), RegistryValueKind.String);
            regSubKey.SetValue("PortSD", info.portsd.ToString(), RegistryValueKind.String);
            regSubKey.Close();

            //起動してるかどうかの確認をする。
            using (var controller = new ServiceController(info.serviceName))
            {
                // Only a Stopped service is started. Any other state, including a pending one, is
                // left as it is.
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = Path.Combine(info.installPath, @"bin\Tomcat7.exe");
                    psi.Arguments = "start " + info.serviceName;
                    psi.Verb = "runas";
                    // Shell execute is what makes the runas verb ask for elevation.
                    psi.UseShellExecute = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.CreateNoWindow = true;

                    try
                    {
                        // With shell execute, Process.Start can return null, hence the null check.
                        // The wait that follows watches the service's status, not the launched
                        // process.
                        Process.Start(psi)?.Dispose();
                        // A service that has not reported Running within two minutes throws a
                        // TimeoutException, which ends the setup with an error.
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }

        }

        /// <summary>
        /// Requires a selected row, whose Tag holds the boxed TomcatInfo stored in start. Setting
        /// DialogResult to OK is what ends start's ShowDialog loop.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedItems.Count == 0)
            {
                MessageBox.Show("使用するサービスを選択してください。");
                return;
            }

            this.addRegTomcatInfo((TomcatInfo)listView1.SelectedItems[0].Tag);
            clickOK = true;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ControlBox is false, so the title bar has no close button and OK is the visible way out.
        /// MultiSelect is false, so at most one row can be selected.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.label1 = new Label();
            this.listView1 = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.button1 = new Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new Point(2, 2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(390, 60);
            this.panel1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(6, 6);
            this.label1.Name = "label1";
            this.label1.Size = new Size(225, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "使用するTomcatのサービスを選択してください。";
            // 
            // listView1
            // 
            this.listView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listView1.Columns.AddRange(new ColumnHeader[] {
                this.columnHeader1,
                this.columnHeader2,
                this.columnHeader3});
            this.listView1.FullRowSelect = true;
            this.listView1.Location = new Point(2, 68);
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.listView1.Size = new Size(390, 140);
            this.listView1.TabIndex = 1;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "サービス名";
            this.columnHeader1.Width = 120;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "ポート番号";
            this.columnHeader2.Width = 70;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "インストール先";
            this.columnHeader3.Width = 180;
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.button1.Location = new Point(154, 235);
            this.button1.Name = "button1";
            this.button1.Size = new Size(86, 24);
            this.button1.TabIndex = 2;
            this.button1.Text = "&OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // SelectTomcatForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(394, 271);
            this.ControlBox = false;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Name = "SelectTomcatForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Tomcat選択";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

    }
}
