/*
 * Returns the free space, in megabytes, of the drive whose letter matches the argument, read under
 * the calling Windows identity. The letter comparison ignores case, so "c" matches "C:\". A
 * failure returns -1, and no matching drive returns -2.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using Microsoft.SqlServer.Server;
using System.Security.Principal;

public class DiskSpaceInfo
{
    [SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public static double GetFreeSpace(string driver)
    {
        WindowsImpersonationContext _impersonation = null;
        try
        {
            WindowsIdentity identity = SqlContext.WindowsIdentity;
            _impersonation = identity.Impersonate();

            DriveInfo[] drives = DriveInfo.GetDrives();

            foreach (DriveInfo drive in drives)
            {

                if (drive.Name.Substring(0, 1).ToUpper().Equals(driver.ToUpper()))
                {
                    // Bytes are divided by 1024 twice: 5368709120 bytes give 5120.
                    return drive.AvailableFreeSpace / 1024f / 1024f;
                }
            }
        }
        catch (Exception)
        {
            return -1;
        }
        finally
        {
            if (_impersonation != null) _impersonation.Undo();
        }
        return -2;
    }
}
