/*
 * Checks for administrator rights before showing the setup window; without them it shows a warning
 * and returns without installing anything.
 */
using System;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Windows.Forms;

internal static class Program {
	[STAThread]
	static void Main() {
		bool administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
		if (!administrator) {
			MessageBox.Show("安装需要管理员权限。请右键安装包，选择“以管理员身份运行”。", "安装未开始", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		// Limits outgoing HTTPS to TLS 1.2 for the whole process, set before the setup form runs.
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.Run(new SetupForm());
	}
}
