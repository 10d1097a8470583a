using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace SFErrLib
{
	/// <summary>
	/// The ISFError interface
	/// </summary>
	[ComImport]
	[Guid("A0EF33A0-A1DE-471E-BC0B-7F18B4DC4E40")]
    public interface ISFError
    {
		/// <summary>
		/// Code
		/// </summary>
		/// <value> HRESULT.</value>
		int Code { [DispId(1)] get; [DispId(1)] [param: In] set; }

		/// <summary>
		/// Type
		/// </summary>
		/// <value> sgstBase = 0, sgstWarning = 1 or sgstError = 2. </value>
		int Type { [DispId(2)] get; [DispId(2)] [param: In] set; }

		/// <summary>
		/// ModuleName
		/// </summary>
		/// <value> faulting module. </value>
		string ModuleName { [DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(3)] [param: MarshalAs(UnmanagedType.BStr), In] set; }

		/// <summary>
		/// Title
		/// </summary>
		/// <value> error summary.</value>
		string Title { [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(4)] [param: MarshalAs(UnmanagedType.BStr), In] set; }

		/// <summary>
		/// Description
		/// </summary>
		/// <value> error description. </value>
		string Description { [DispId(5)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(5)] [param: MarshalAs(UnmanagedType.BStr), In] set; }
	}
}
