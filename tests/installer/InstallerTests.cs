using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

/// <summary>
/// Runs the installer's own install job (SetupForm.Install) on temporary folders; no window is made.
/// </summary>
public sealed class InstallerTests:IDisposable {
	static readonly Assembly Setup=typeof(SetupForm).Assembly;
	readonly string root=Path.Combine(Path.GetTempPath(),"zenbetra-setup-"+Guid.NewGuid().ToString("N"));
	public InstallerTests() { Directory.CreateDirectory(root); }
	public void Dispose() { try { Directory.Delete(root,true); } catch {} }

	[Fact] public void BuiltInstallerCarriesTheClientOfItsOwnVersion() {
		InstallPayloadValidation.VerifyEmbedded(Setup);
		Assert.Equal("3.6.0",InstallPayloadValidation.DisplayVersion(Setup));
	}

	[Fact] public void InstallWritesTheEmbeddedClient() {
		string folder=Path.Combine(root,"ZenbeTra");
		SetupForm.Install(Setup,folder);
		string client=Path.Combine(folder,"ZenbeTra.Client.exe");
		InstallPayloadValidation.VerifyInstalled(client,Setup);
		// Only the client is left: the write's temp file is gone.
		Assert.Equal(new[]{client},Directory.GetFiles(folder));
	}

	[Fact] public void FailedCheckAfterTheWritePutsThePreviousClientBack() {
		// A client whose assembly version matches but whose file version does not passes
		// VerifyEmbedded, is written, and then fails VerifyInstalled.
		Assembly bundle=MismatchedBundle(Path.Combine(root,"bundle"));
		InstallPayloadValidation.VerifyEmbedded(bundle);
		string folder=Path.Combine(root,"ZenbeTra"); Directory.CreateDirectory(folder);
		string client=Path.Combine(folder,"ZenbeTra.Client.exe"); byte[] previous={7,7,7,7};
		File.WriteAllBytes(client,previous);
		Exception error=Assert.ThrowsAny<Exception>(() => SetupForm.Install(bundle,folder));
		Assert.Contains("安装已停止并恢复原文件",error.Message);
		Assert.Equal(previous,File.ReadAllBytes(client));
		Assert.Equal(new[]{client},Directory.GetFiles(folder));
	}

	[Fact] public void FailedCheckAfterTheWriteRemovesTheNewClientWhenThereWasNone() {
		Assembly bundle=MismatchedBundle(Path.Combine(root,"bundle"));
		string folder=Path.Combine(root,"ZenbeTra");
		Assert.ThrowsAny<Exception>(() => SetupForm.Install(bundle,folder));
		Assert.Empty(Directory.GetFileSystemEntries(folder));
	}

	[Fact] public void FailedWriteLeavesWhatStoodThere() {
		// A folder standing where the client goes cannot be replaced by a file, even by root.
		string folder=Path.Combine(root,"ZenbeTra"); string client=Path.Combine(folder,"ZenbeTra.Client.exe");
		Directory.CreateDirectory(client); File.WriteAllBytes(Path.Combine(client,"keep.txt"),new byte[]{5});
		Assert.ThrowsAny<Exception>(() => SetupForm.Install(Setup,folder));
		Assert.True(Directory.Exists(client));
		Assert.Equal(new byte[]{5},File.ReadAllBytes(Path.Combine(client,"keep.txt")));
		Assert.Empty(Directory.GetFiles(folder));
	}

	[Fact] public void BundleWithoutClientStopsBeforeTouchingTheFolder() {
		string client=Path.Combine(root,"ZenbeTra.Client.exe"); byte[] previous={9};
		File.WriteAllBytes(client,previous);
		Exception error=Assert.ThrowsAny<Exception>(() => SetupForm.Install(typeof(InstallerTests).Assembly,root));
		Assert.Contains("安装包缺少主程序",error.Message);
		Assert.Equal(previous,File.ReadAllBytes(client));
	}

	/// <summary>
	/// Saves a client (assembly version = the installer's, file version one higher) and a bundle
	/// of the installer's version embedding it as "ZenbeTra.Client.exe", then loads the bundle.
	/// </summary>
	static Assembly MismatchedBundle(string dir) {
		Directory.CreateDirectory(dir); Version version=Setup.GetName().Version; string name="StandIn"+Guid.NewGuid().ToString("N");
		var client=AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name+".Client"){Version=version},AssemblyBuilderAccess.Save,dir);
		client.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[]{typeof(string)}),new object[]{new Version(version.Major,version.Minor,version.Build,version.Revision+1).ToString()}));
		client.DefineDynamicModule(name+".Client.dll",name+".Client.dll"); client.DefineVersionInfoResource(); client.Save(name+".Client.dll");
		var bundle=AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name+".Bundle"){Version=version},AssemblyBuilderAccess.Save,dir);
		ModuleBuilder module=bundle.DefineDynamicModule(name+".Bundle.dll",name+".Bundle.dll");
		module.DefineManifestResource("ZenbeTra.Client.exe",new MemoryStream(File.ReadAllBytes(Path.Combine(dir,name+".Client.dll"))),ResourceAttributes.Public);
		bundle.Save(name+".Bundle.dll");
		return Assembly.LoadFile(Path.Combine(dir,name+".Bundle.dll"));
	}
}
