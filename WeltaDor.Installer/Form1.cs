/*
 * Installs a program onto a Windows Mobile device from a desktop PC. The form lets the user pick a
 * temporary folder, which starts as the system temp path. On Install, the embedded CAB and INI
 * resources are written into that folder. The application manager registered under the App Paths
 * key for ceappmgr.exe is then started with the INI path as its argument, and the form waits for
 * that process to end. Both copied files are then deleted and the application exits, whether or
 * not the manager was found.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Diagnostics;

namespace WeltaDor.Installer
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.Label LblMessage;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button CmdCancel;
        private System.Windows.Forms.Button CmdInstall;
        private System.Windows.Forms.Button CmdBrowse;
        private System.Windows.Forms.TextBox TxtTempPath;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblMainMessage;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        /// <summary>
        /// These names are used both for the files written to disk and, with an "Installer."
        /// prefix, for the manifest resources they are read from.
        /// </summary>
        private string sCabFile = "Sudoku.CAB";
        private string sIniFile = "Sudoku.ini";
        private string sProductName = "WeltaDor Sudoku";
        
        public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            TxtTempPath.Text = Path.GetTempPath();
            this.Text = sProductName;
            lblMainMessage.Text = "This will install '" + sProductName  + "' on your Windows Mobile device.";
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.LblMessage = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.CmdCancel = new System.Windows.Forms.Button();
            this.CmdInstall = new System.Windows.Forms.Button();
            this.CmdBrowse = new System.Windows.Forms.Button();
            this.TxtTempPath = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lblMainMessage = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // LblMessage
            // 
            this.LblMessage.Location = new System.Drawing.Point(33, 111);
            this.LblMessage.Name = "LblMessage";
            this.LblMessage.Size = new System.Drawing.Size(437, 24);
            this.LblMessage.TabIndex = 13;
            this.LblMessage.Text = "Please wait...";
            this.LblMessage.Visible = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(36, 138);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(434, 18);
            this.progressBar1.TabIndex = 12;
            this.progressBar1.Visible = false;
            // 
            // CmdCancel
            // 
            this.CmdCancel.Location = new System.Drawing.Point(384, 162);
            this.CmdCancel.Name = "CmdCancel";
            this.CmdCancel.Size = new System.Drawing.Size(86, 26);
            this.CmdCancel.TabIndex = 11;
            this.CmdCancel.Text = "Cancel";
            this.CmdCancel.Click += new System.EventHandler(this.CmdCancel_Click);
            // 
            // CmdInstall
            // 
            this.CmdInstall.Location = new System.Drawing.Point(292, 162);
            this.CmdInstall.Name = "CmdInstall";
            this.CmdInstall.Size = new System.Drawing.Size(86, 26);
            this.CmdInstall.TabIndex = 10;
            this.CmdInstall.Text = "Install";
            this.CmdInstall.Click += new System.EventHandler(this.CmdInstall_Click);
            // 
            // CmdBrowse
            // 
            this.CmdBrowse.Location = new System.Drawing.Point(443, 72);
            this.CmdBrowse.Name = "CmdBrowse";
            this.CmdBrowse.Size = new System.Drawing.Size(27, 23);
            this.CmdBrowse.TabIndex = 9;
            this.CmdBrowse.Text = "...";
            this.CmdBrowse.Click += new System.EventHandler(this.CmdBrowse_Click);
            // 
            // TxtTempPath
            // 
            this.TxtTempPath.Location = new System.Drawing.Point(36, 74);
            this.TxtTempPath.Name = "TxtTempPath";
            this.TxtTempPath.Size = new System.Drawing.Size(405, 20);
            this.TxtTempPath.TabIndex = 8;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(33, 53);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(437, 18);
            this.label1.TabIndex = 7;
            this.label1.Text = "Please select a temporary directory to copy the installation files.";
            // 
            // lblMainMessage
            // 
            this.lblMainMessage.Location = new System.Drawing.Point(33, 9);
            this.lblMainMessage.Name = "lblMainMessage";
            this.lblMainMessage.Size = new System.Drawing.Size(437, 18);
            this.lblMainMessage.TabIndex = 14;
            this.lblMainMessage.Text = "This will install WeltaDor Sudoku in your Windows Mobile device ";
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(485, 212);
            this.Controls.Add(this.lblMainMessage);
            this.Controls.Add(this.LblMessage);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.CmdCancel);
            this.Controls.Add(this.CmdInstall);
            this.Controls.Add(this.CmdBrowse);
            this.Controls.Add(this.TxtTempPath);
            this.Controls.Add(this.label1);
            this.Name = "Form1";
            this.Text = "WeltaDor Installer";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

        private void CmdInstall_Click(object sender, System.EventArgs e)
        {
            string stempath = TxtTempPath.Text;
            // A trailing separator is added so file names can be appended directly, so "C:\Temp"
            // becomes "C:\Temp\". An empty path stays empty, which makes the files relative to the
            // current directory.
            if (stempath.Length > 0 && !stempath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                stempath += Path.DirectorySeparatorChar;
            }

            // The inputs are disabled so the folder cannot change between copying the files and
            // deleting them at the end.
            TxtTempPath.Enabled = false;
            CmdBrowse.Enabled = false;
            CmdInstall.Enabled = false;
            progressBar1.Visible = true;
            LblMessage.Visible = true;

            WriteResourceToDisk(stempath, "Installer." + sCabFile,  sCabFile);
            WriteResourceToDisk(stempath, "Installer." + sIniFile, sIniFile);

            // The default value of this App Paths key holds the manager's executable path. A
            // missing key is treated as the manager not being installed.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\ceappmgr.exe");
            if (regKey != null)
            {
                String sActiveSyncPath = regKey.GetValue(null) as String;
                regKey.Close();

                if (sActiveSyncPath != null)
                {
                    Process p = new Process();
                    p.StartInfo.FileName = sActiveSyncPath;
                    // The INI path is wrapped in quotes so that a folder containing spaces reaches
                    // the manager as one argument.
                    p.StartInfo.Arguments = "\"" + stempath + sIniFile + "\"";
                    p.Start();
                    // Polls until the manager exits, because the files deleted below must stay in
                    // place while the manager may still read them.
                    do
                    {
                    }
                    while (! p.HasExited);
                    p.Close();
                }
            }
            else
            {
                MessageBox.Show("This machine does not have ActiveSync installed. Can't install the appliation!");
            }

            // Cleanup runs on every path, including when the registry key was missing.
            File.Delete(stempath + sCabFile);
            File.Delete(stempath + sIniFile);
            Application.Exit();            
        }

        private void CmdCancel_Click(object sender, System.EventArgs e)
        {
            Application.Exit();
        }

        private void CmdBrowse_Click(object sender, System.EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                TxtTempPath.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Copies a manifest resource to path plus fileName, and File.Create overwrites any
        /// existing file there. The whole stream is read in one call, which is why its length is
        /// cast to int.
        /// </summary>
        public void WriteResourceToDisk(string path, string resourceName, string fileName)
        {
            Stream output;
            Assembly a = Assembly.GetExecutingAssembly();
            output =  a.GetManifestResourceStream(resourceName);

            long FileSize = output.Length;
            
            using (BinaryReader reader = new BinaryReader(output))
            using (BinaryWriter writer = new BinaryWriter(File.Create(path + fileName)))
            {
                writer.Write(reader.ReadBytes((int)FileSize));
            }
        }
        
	}
}
