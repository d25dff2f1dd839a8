/*
 * Lets the setup pick which detected PostgreSQL installation to use, and records it in the current
 * user's registry. init reads a minimum version from a user environment variable. It then reads
 * one registry subkey per installation and keeps those whose major.minor version lies in the Const
 * range, or all of them when that minimum exceeds Const.PGSQL_MAX_VER. start either writes a
 * single candidate directly or fills the list view and reopens the modal dialog until it closes
 * with OK. The chosen entry's values are written beside those subkeys, and its service is started
 * if it is stopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace proskeSetup {
	public class SelectPgsqlForm: Form {
		/// <summary>
		/// Values read from one installation's subkey; the subkey name doubles as the Windows
		/// service name, and version holds only major.minor.
		/// </summary>
		private struct PgsqlInfo {
			public string serviceName;
			public string installPath;
			public string dataPath;
			public int port;
			public string version;
			public string superuser;
		}

		private bool endInit;
		private bool clickOK;
		/// <summary>
		/// True when the minimum version exceeds Const.PGSQL_MAX_VER; it forces the dialog to show
		/// even for one candidate.
		/// </summary>
		private bool onlyHigher;
		private List<PgsqlInfo> pgsqlInfos;

		private IContainer components;
		private Panel panel1;
		private Label label1;
		private ColumnHeader columnHeader3;
		private ColumnHeader columnHeader2;
		private ColumnHeader columnHeader1;
		private ListView listView1;
		private Button okButton;
		private Button clearButton;
		private Label label2;

		public SelectPgsqlForm() {
			InitializeComponent();
		}
		
		//開始処理
		public void start() {
			init();
			
			if (endInit) {
				//推奨範囲外のバージョンのみ、またはバージョンが2つ以上あるときに画面表示
				//listViewに項目を追加
				if (onlyHigher || pgsqlInfos.Count > 1) {
					listView1.Items.Clear();
					foreach (PgsqlInfo info in pgsqlInfos) {
						string[] items = new string[] {info.version, info.port.ToString(), info.installPath};
						ListViewItem lvi = new ListViewItem(items);
						// Tag holds a boxed copy of the struct, unboxed again in okButton_Click.
						lvi.Tag = info;
						listView1.Items.Add(lvi);
					}				
					
					//OKで閉じられるまで再表示
					while (ShowDialog() != System.Windows.Forms.DialogResult.OK);
				} else {
					//情報をレジストリに追加
					addRegPgsqlInfo(pgsqlInfos[0]);
				}
			}
		}

		//初期化
		private void init() {
			//検出バージョン範囲
			string minVer = Environment.GetEnvironmentVariable(Const.ENVKEY_PGSQL_MIN_VER, EnvironmentVariableTarget.User);

			// endInit stays false here, so start() shows nothing and writes nothing.
			if (String.IsNullOrEmpty(minVer)) {
				//Pgsqlインストーラ未指定ならここで終了
				return;
			}
			
			string maxVer = Environment.GetEnvironmentVariable(Const.ENVKEY_PGSQL_MAX_VER, EnvironmentVariableTarget.User);

			//9.3超えのバージョンか
			bool isOverMax = Const.PGSQL_MAX_VER < Decimal.Parse(minVer);

			RegistryKey rcu = Registry.CurrentUser;
			// Each subkey of this key describes one installation; addRegPgsqlInfo later writes the
			// chosen one's values onto this same key.
			RegistryKey rk = rcu.OpenSubKey(@"Software\garlaria\proske\Pgsql");
			pgsqlInfos = new List<PgsqlInfo>();

			//PostgreSQLのバージョン情報を登録
			foreach (string name in rk.GetSubKeyNames()) {
				RegistryKey key = rk.OpenSubKey(name); //PostgreSQLのレジストリキー
				string version = (string)key.GetValue("Version");
				// Keeps only the leading major.minor, e.g. "9.3.5" becomes "9.3". A version with
				// no dot, such as "10", gives an empty match, and Decimal.Parse throws.
				string compVer = new Regex(@"^\d+\.\d+").Match(version).Value;
				// Unless isOverMax is set, a version such as 9.2 is kept only if it lies between
				// Const.PGSQL_MIN_VER and Const.PGSQL_MAX_VER inclusive.
				decimal verNum = Decimal.Parse(compVer);

				//指定された範囲のバージョンであることを確認して登録
				if (isOverMax || (Const.PGSQL_MIN_VER <= verNum && verNum <= Const.PGSQL_MAX_VER)) {
					PgsqlInfo info;
					
					info.serviceName = name;
					info.installPath = (string)key.GetValue("InstallPath");
					// The cast needs a DWORD value; any other kind throws InvalidCastException.
					info.port        = (int)   key.GetValue("Port");
					info.dataPath    = (string)key.GetValue("DataPath");
					info.version     = compVer;
					info.superuser   = (string)key.GetValue("SuperUser");
					
					pgsqlInfos.Add(info);
				}
				key.Close();
			}
			rk.Close();

			// The warning label and cancel button start hidden and appear only in this case.
			if (isOverMax) {
				label2.Visible    = true;
				clearButton.Visible = true;
			}
			
			onlyHigher = isOverMax;			
			endInit = true;
		}

		private void addRegPgsqlInfo(PgsqlInfo info) {
			//選択されたPostgreSQLの情報をレジストリに登録
			RegistryKey rcu = Registry.CurrentUser;
			// Opened writable here; the values land on the parent key beside the per-installation
			// subkeys, and the version is not copied.
			RegistryKey rk = rcu.OpenSubKey(@"Software\garlaria\proske\Pgsql", true);
			rk.SetValue("ServiceName", info.serviceName, RegistryValueKind.String);
			rk.SetValue("InstallPath", info.installPath, RegistryValueKind.String);
			// The int is stored as text, e.g. 5432 becomes "5432".
			rk.SetValue("Port",        info.port.ToString(), RegistryValueKind.String);
			rk.SetValue("DataPath",    info.dataPath,    RegistryValueKind.String);
			rk.SetValue("SuperUser",   info.superuser,   RegistryValueKind.String);
			rk.Close();

			//PostgreSQLのサーバが「起動していない」場合は起動する
			using (ServiceController sc = new ServiceController(info.serviceName)) {
				// Only the Stopped state triggers a start; a service that is already starting or
				// paused is left as it is.
				if (sc.Status == ServiceControllerStatus.Stopped) {
					sc.Start();
					// A service that has not reported Running within two minutes throws a
					// TimeoutException, which ends the setup with an error.
					sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
				}
			}
		}

		private void okButton_Click(object sender, EventArgs e) {
			// An empty selection keeps the dialog open after the message.
			if (listView1.SelectedItems.Count == 0) {
				MessageBox.Show("使用するバージョンを選択してください。");
				return;
			}

			// MultiSelect is off, so this row is the single selection.
			PgsqlInfo info = (PgsqlInfo)listView1.SelectedItems[0].Tag;
			
			addRegPgsqlInfo(info);
			clickOK = true;

			// OK ends the reshow loop in start().
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		private void clearButton_Click(object sender, EventArgs e) {
			DialogResult ret = MessageBox.Show("PostgreSQL9.2をインストールしますか？", this.Text, MessageBoxButtons.YesNo);

			// Yes closes with OK, so start() stops looping without writing any registry values; No
			// leaves the dialog open.
			if (ret == DialogResult.Yes) {
				clickOK = true;
				// An empty value deletes this user variable.
				Environment.SetEnvironmentVariable(Const.ENVKEY_PGSQL_EXIST, "", 
				                                   EnvironmentVariableTarget.User);
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The title-bar close box is turned off, and a close without OK just reopens the dialog.
		/// </summary>
		private void InitializeComponent() {
			panel1        = new Panel();
			label2        = new Label();
			label1        = new Label();
			columnHeader3 = new ColumnHeader();
			columnHeader2 = new ColumnHeader();
			columnHeader1 = new ColumnHeader();
			listView1     = new ListView();
			okButton      = new Button();
			clearButton   = new Button();
			panel1.SuspendLayout();
			this.SuspendLayout();

			//panel1
			panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			panel1.Controls.Add(label2);
			panel1.Controls.Add(label1);
			panel1.Location = new Point(2, 2);
			panel1.Name = "panel1";
			panel1.Size = new Size(390, 60);
			panel1.TabIndex = 3;

			//label2
			label2.AutoSize = true;
			label2.Font = new Font("MS UI Gothic", 9F, FontStyle.Regular, GraphicsUnit.Point, 128);
			label2.ForeColor = Color.Red;
			label2.Location = new Point(6, 20);
			label2.Name = "label2";
			label2.Size = new Size(375, 24);
			label2.TabIndex = 1;
			label2.Text = "推奨されているバージョンがありません。選択しない場合は [キャンセル] をクリック\r\nしてください。";
			label2.Visible = false;

			//label1
			label1.AutoSize = true;
			label1.Location = new Point(6, 4);
			label1.Name = "label1";
			label1.Size = new Size(255, 12);
			label1.TabIndex = 0;
			label1.Text = "使用するPostgreSQLのバージョンを選択してください。";

			//columnHeader3
			columnHeader3.Text = "インストール先";
			columnHeader3.Width = 230;

			//columnHeader2
			columnHeader2.Text = "ポート番号";
			columnHeader2.Width = 70;

			//columnHeader1
			columnHeader1.Text = "バージョン";
			columnHeader1.Width = 70;

			//listView1
			listView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			listView1.Columns.AddRange(new ColumnHeader[] {columnHeader1, columnHeader2, columnHeader3});
			listView1.FullRowSelect = true;
			listView1.Location = new Point(2, 68);
			listView1.MultiSelect = false;
			listView1.Name = "listView1";
			listView1.Size = new Size(390, 140);
			listView1.TabIndex = 4;
			listView1.UseCompatibleStateImageBehavior = false;
			listView1.View = View.Details;

			//okButton
			okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			okButton.Location = new Point(154, 235);
			okButton.Name = "button1";
			okButton.Size = new Size(86, 24);
			okButton.TabIndex = 5;
			okButton.Text = "&OK";
			okButton.UseVisualStyleBackColor = true;
			okButton.Click += new EventHandler(okButton_Click);

			//clearButton
			clearButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			clearButton.Location = new Point(296, 235);
			clearButton.Name = "button2";
			clearButton.Size = new Size(86, 24);
			clearButton.TabIndex = 6;
			clearButton.Text = "キャンセル";
			clearButton.UseVisualStyleBackColor = true;
			clearButton.Visible = false;
			clearButton.Click += new EventHandler(clearButton_Click);

			//SelectPgsqlForm
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoSize = true;
			this.ClientSize = new Size(394, 271);
			this.ControlBox = false;
			this.Controls.Add(clearButton);
			this.Controls.Add(panel1);
			this.Controls.Add(listView1);
			this.Controls.Add(okButton);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.Name = "SelectPgsqlForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "PostgreSQL選択";
			panel1.ResumeLayout(false);
			panel1.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
