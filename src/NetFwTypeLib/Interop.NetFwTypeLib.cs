/*
 * Declares COM interfaces and two enums that the runtime binds to by their GUIDs, so the members
 * have no bodies and each call goes through the runtime to the COM object. A caller walks from the
 * manager's LocalPolicy to the policy's CurrentProfile, then to the profile's GloballyOpenPorts
 * collection. It then adds an open-port object whose name, protocol, port, scope and enabled flag
 * are set first. The DispId values are the ids in the COM type library, so gaps between them are
 * expected.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	/// <summary>
	/// One port entry; strings cross as BSTR and enums as their integer values.
	/// </summary>
	[TypeIdentifier]
	[Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7")]
	[ComImport]
	public interface INetFwOpenPort
	{
		[DispId(1)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(1)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			// [In] marks the value as passed only into the COM object.
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(1)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(3)]
		NET_FW_IP_PROTOCOL_ Protocol
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(3)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(3)]
			[param: In]
			set;
		}

		/// <summary>
		/// No range check is made here; the COM object decides what to accept.
		/// </summary>
		[DispId(4)]
		int Port
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(4)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(4)]
			[param: In]
			set;
		}

		[DispId(5)]
		NET_FW_SCOPE_ Scope
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(5)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(5)]
			[param: In]
			set;
		}

		[DispId(7)]
		bool Enabled
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(7)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(7)]
			[param: In]
			set;
		}
	}

	/// <summary>
	/// Enumerable so foreach can walk the existing entries; Add takes a port object built by the
	/// caller.
	/// </summary>
	[TypeIdentifier]
	[Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2")]
	[ComImport]
	public interface INetFwOpenPorts : IEnumerable
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(2)]
		void Add([In] [MarshalAs(UnmanagedType.Interface)] INetFwOpenPort Port);
	}

	[TypeIdentifier]
	[Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	[ComImport]
	public interface INetFwMgr
	{
		[DispId(1)]
		INetFwPolicy LocalPolicy
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(1)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[TypeIdentifier]
	[Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
	[ComImport]
	public interface INetFwPolicy
	{
		[DispId(1)]
		INetFwProfile CurrentProfile
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(1)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[TypeIdentifier]
	[Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
	[ComImport]
	public interface INetFwProfile
	{
		[DispId(8)]
		INetFwOpenPorts GloballyOpenPorts
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[DispId(8)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_PROTOCOL_")]
	public enum NET_FW_IP_PROTOCOL_
	{
		/// <summary>
		/// TCP 6 and UDP 17 match the IP protocol numbers; ANY uses 256, which lies outside the
		/// one-byte protocol field, so it cannot collide with a real protocol.
		/// </summary>
		NET_FW_IP_PROTOCOL_TCP = 6,
		NET_FW_IP_PROTOCOL_UDP = 17,
		NET_FW_IP_PROTOCOL_ANY = 256
	}

	[TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_SCOPE_")]
	public enum NET_FW_SCOPE_
	{
		NET_FW_SCOPE_ALL = 0,
		NET_FW_SCOPE_LOCAL_SUBNET = 1,
		NET_FW_SCOPE_CUSTOM = 2,
		/// <summary>
		/// MAX ends the range after the three real scopes.
		/// </summary>
		NET_FW_SCOPE_MAX = 3
	}
}
