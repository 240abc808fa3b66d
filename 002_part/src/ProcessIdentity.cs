using System; using System.Diagnostics; using System.IO; using System.Runtime.InteropServices; using System.Text; internal static class ProcessIdentity {
 [DllImport("kernel32.dll",SetLastError=true)] private static extern IntPtr OpenProcess(uint access,bool inherit,int pid); [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder path,ref int size); [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
 /// <summary>
 /// Access 0x1000 is the limited query right, which is enough for QueryFullProcessImageName.
 /// Returns null when the process cannot be opened or queried.
 /// </summary>
 internal static string ImagePath(int pid){var handle=OpenProcess(0x1000,false,pid);if(handle==IntPtr.Zero)return null;try{var value=new StringBuilder(32768);int size=value.Capacity;return QueryFullProcessImageName(handle,0,value,ref size)?Path.GetFullPath(value.ToString()):null;}finally{CloseHandle(handle);}}
 /// <summary>
 /// Any failure, including a process that has exited, counts as no match; paths are compared
 /// without regard to case after normalisation.
 /// </summary>
 internal static bool Matches(Process process,string expected){try{return !process.HasExited&&string.Equals(ImagePath(process.Id),Path.GetFullPath(expected),StringComparison.OrdinalIgnoreCase);}catch{return false;}}
}
