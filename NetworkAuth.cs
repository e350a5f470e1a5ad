/*
 * Runs code under another Windows account's network credentials for the lifetime of an instance.
 * The constructor logs on and impersonates the resulting token, and Dispose undoes the
 * impersonation and then closes the token. With an empty or null user name nothing happens, and
 * Dispose has nothing to undo.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

public class NetworkAuth : IDisposable
{
	const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
	const int LOGON32_PROVIDER_WINNT50 = 3;

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool LogonUser(string user, string domain, string pass, int logonType, int logonProvider, out IntPtr token);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool CloseHandle(IntPtr handle);

	IntPtr token = IntPtr.Zero;
	WindowsImpersonationContext wic = null;

	public NetworkAuth (string user, string domain, string pass)
	{
		if (String.IsNullOrEmpty(user))
			return;

		// Logon type 9 with provider 3 makes the token carry the given credentials only for
		// outbound network access. Locally the caller keeps its own identity. A failed logon
		// throws with the Win32 error code before any impersonation starts.
		if (!LogonUser(user, domain, pass, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
			throw new Win32Exception(Marshal.GetLastWin32Error());

		wic = WindowsIdentity.Impersonate(token);
	}

	public void Dispose ()
	{
		// Undo runs before CloseHandle, so the thread stops using the token before its handle is
		// released.
		if (wic != null)
			wic.Undo();
		if (token != IntPtr.Zero)
			CloseHandle(token);
	}
}
