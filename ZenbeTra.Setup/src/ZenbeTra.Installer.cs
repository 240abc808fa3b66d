/*
 * Checks the client executable embedded as a resource in the setup assembly. Before installing,
 * its assembly version must equal the setup's own. After installing, the file on disk must match
 * that version and hash to the same SHA-256 as the resource. Each failure throws with a message
 * for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

using System.Windows.Forms;


public static class InstallPayloadValidation {
	public static string DisplayVersion(Assembly bundle) { Version version=bundle.GetName().Version; return version.Major+"."+version.Minor+"."+version.Build; }
	public static void VerifyEmbedded(Assembly bundle) {
		using(Stream resource=bundle.GetManifestResourceStream("ZenbeTra.Client.exe")) {
			if(resource==null) throw new Exception("安装包缺少主程序，请重新获取完整安装包。");
			using(var bytes=new MemoryStream()) { resource.CopyTo(bytes); if(Assembly.ReflectionOnlyLoad(bytes.ToArray()).GetName().Version!=bundle.GetName().Version) throw new Exception("安装包内的程序版本不一致，请重新获取完整安装包。"); }
		}
	}
	public static void VerifyInstalled(string client,Assembly bundle) {
		if(!File.Exists(client)||FileVersionInfo.GetVersionInfo(client).FileVersion!=bundle.GetName().Version.ToString()) throw new Exception("安装后的程序版本不一致，安装已停止并恢复原文件。");
		using(SHA256 hash=SHA256.Create()) using(Stream resource=bundle.GetManifestResourceStream("ZenbeTra.Client.exe")) using(FileStream installed=File.OpenRead(client))
			if(resource==null||!Equal(hash.ComputeHash(resource),hash.ComputeHash(installed))) throw new Exception("安装后的程序文件不完整，安装已停止并恢复原文件。");
	}
	/// <summary>
	/// Compares every byte rather than stopping at the first difference.
	/// </summary>
	static bool Equal(byte[] a,byte[] b) { if(a.Length!=b.Length) return false; int diff=0; for(int i=0;i<a.Length;i++) diff|=a[i]^b[i]; return diff==0; }
}
