/*
 * Decodes LZO-compressed data with a native library embedded as a resource for the current process
 * bitness. On the first call, Decode extracts the library under the given root, checks its hash,
 * loads it and caches the exported function in a static delegate. Later calls reuse that delegate,
 * and one lock serializes both the loading and every decode call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
namespace CalveTia{public static class GuardLzo{static readonly object sync=new object();static DecodeNative decode;[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr LoadLibraryEx(string path,IntPtr file,uint flags);[DllImport("kernel32.dll",SetLastError=true,ExactSpelling=true,CharSet=CharSet.Ansi)]static extern IntPtr GetProcAddress(IntPtr module,string name);
 /// <summary>
 /// Negative sizes and sizes above 1&lt;&lt;26 (67,108,864 bytes) are rejected before the output
 /// buffer is allocated.
 /// </summary>
 public static byte[] Decode(string root,byte[] input,int size){if(size<0||size>1<<26)throw new InvalidDataException("LZO boyutu geçersiz.");lock(sync){
  if(decode==null){string sub=Environment.Is64BitProcess?"x64":"x86";byte[] raw;using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("GuardLzo."+sub))using(var m=new MemoryStream()){if(s==null)throw new IOException("Güncelleyicinin LZO bileşeni eksik; yeniden derleyin.");s.CopyTo(m);raw=m.ToArray();}
   // The folder name includes the hash of the embedded bytes, and the file is rewritten when it is
   // missing or its hash differs.
   string path=Paths.Safe(root,".dx9update/native/"+sub+"/"+Paths.Hash(raw)+"/GuardLzo.dll");if(!File.Exists(path)||Paths.HashFile(path,default(CancellationToken))!=Paths.Hash(raw))Paths.Atomic(path,raw);
   // Holding the file open with FileShare.Read blocks other writers while it is rehashed and
   // loaded.
   using(File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(Paths.HashFile(path,default(CancellationToken))!=Paths.Hash(raw))throw new IOException("LZO bileşeni değişti.");
   var h=LoadLibraryEx(path,IntPtr.Zero,0x1100);if(h==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());var p=GetProcAddress(h,"guard_lzo_decode");if(p==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());decode=(DecodeNative)Marshal.GetDelegateForFunctionPointer(p,typeof(DecodeNative));}}
  // Decoding fails unless the native call returns zero and reports exactly size bytes written, so
  // a size of zero needs a reported count of zero.
  var result=new byte[size];uint n;if(decode(input,(uint)input.Length,result,(uint)result.Length,out n)!=0||n!=(uint)size)throw new InvalidDataException("Gardania LZO içeriği bozuk.");return result;}}
 /// <summary>
 /// This delegate marshals the export found by GetProcAddress as a cdecl function returning int,
 /// with an out parameter for the written count.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int DecodeNative(byte[] input,uint size,byte[] output,uint capacity,out uint written);
}}
