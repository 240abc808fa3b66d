using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// The setup window: product name, version, install folder and one Install button.
/// </summary>
public sealed class SetupForm:Form {
	const string Product="凌境游戏加速器";
	readonly TextBox folder=new TextBox{Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ZenbeTra"),Dock=DockStyle.Fill,Margin=new Padding(0,6,0,6)};
	readonly Button install=new Button{Text="安装",AutoSize=true,Anchor=AnchorStyles.Right,Padding=new Padding(12,2,12,2)};
	public SetupForm() {
		Assembly bundle=Assembly.GetExecutingAssembly(); string version=InstallPayloadValidation.DisplayVersion(bundle);
		Text=Product+" "+version+" 安装"; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
		AutoScaleMode=AutoScaleMode.Font; ClientSize=new Size(460,170); Padding=new Padding(16);
		var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5};
		layout.Controls.Add(new Label{Text=Product+"  ZenbeTra",AutoSize=true,Font=new Font(Font.FontFamily,Font.Size+4,FontStyle.Bold)});
		layout.Controls.Add(new Label{Text="版本 "+version,AutoSize=true,Margin=new Padding(3,2,3,10)});
		layout.Controls.Add(new Label{Text="安装位置：",AutoSize=true});
		layout.Controls.Add(folder); layout.Controls.Add(install);
		Controls.Add(layout); AcceptButton=install;
		install.Click+=delegate {
			// Runs on the UI thread: one file is written, and the button stays off until it ends.
			install.Enabled=false; Cursor=Cursors.WaitCursor; string target=folder.Text.Trim(); Exception failure=null;
			try { Install(bundle,target); } catch(Exception error) { failure=error; } finally { Cursor=Cursors.Default; install.Enabled=true; }
			if(failure==null) MessageBox.Show(this,Product+" "+version+" 已安装到：\n"+target,"安装完成",MessageBoxButtons.OK,MessageBoxIcon.Information);
			else MessageBox.Show(this,failure.Message,"安装失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
		};
	}
	/// <summary>
	/// Checks the embedded client, writes it to folder\ZenbeTra.Client.exe and checks the written
	/// file; on any failure the previous file is put back (or the new one removed when there was
	/// none) and the first error is rethrown.
	/// </summary>
	public static void Install(Assembly bundle,string folder) {
		InstallPayloadValidation.VerifyEmbedded(bundle);
		if(String.IsNullOrWhiteSpace(folder)) throw new ArgumentException("请填写安装位置。");
		string client=Path.Combine(Path.GetFullPath(folder),"ZenbeTra.Client.exe");
		byte[] payload; using(Stream resource=bundle.GetManifestResourceStream("ZenbeTra.Client.exe")) using(var bytes=new MemoryStream()) { resource.CopyTo(bytes); payload=bytes.ToArray(); }
		// The previous client is kept in memory, not beside it, so no backup file can be left over.
		byte[] previous=File.Exists(client)?File.ReadAllBytes(client):null;
		try { Reliability.AtomicWrite(client,payload); InstallPayloadValidation.VerifyInstalled(client,bundle); }
		catch(Exception error) {
			try {
				if(previous!=null) Reliability.AtomicWrite(client,previous);
				else if(File.Exists(client)) File.Delete(client);
			} catch(Exception restore) { throw new IOException(error.Message+"\n恢复原文件失败："+restore.Message,error); }
			throw;
		}
	}
}
