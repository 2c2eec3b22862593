/*
 * Checks a file's signature through the Windows WinVerifyTrust API and returns its raw status
 * code. The public VerifyFile first checks with revocation checking on, and repeats the check
 * without it only when the first result is one of three specific codes. The private overload
 * copies a file-info structure and a trust-data structure that points to it into unmanaged memory.
 * It then makes a verify call and a second call on the same state, and frees both blocks.
 */
using System;
using System.Runtime.InteropServices;
using App.Strings;

namespace App.Verification;

internal static class TrustVerifier {
  private static readonly Guid VerifyActionId = new(StringTable.LazyString344());
  private const uint UiNone = 2u;
  private const uint UnionChoiceFile = 1u;
  private const uint CacheOnlyUrlRetrieval = 4096u;

  [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
  private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, nint trustData);

  public static int VerifyFile(string path) {
    int result = VerifyFile(path, revocationCheck: true);
    // Only these three results trigger the retry; any other code, including success, comes from
    // the first attempt.
    if (result is -2146762482 or -2146885613 or -2146885614)
      result = VerifyFile(path, revocationCheck: false);
    return result;
  }

  private static int VerifyFile(string path, bool revocationCheck) {
    TrustFileInfo fileInfo = new() {
      Size = (uint)Marshal.SizeOf<TrustFileInfo>(),
      FilePath = path,
      FileHandle = IntPtr.Zero,
      KnownSubject = IntPtr.Zero
    };
    var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
    var trustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<TrustData>());
    try {
      Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);
      // With revocation on, ProviderFlags limits URL retrieval to the cache; with it off, both
      // fields are zero.
      var trustData = new TrustData {
        Size = (uint)Marshal.SizeOf<TrustData>(),
        UiChoice = UiNone,
        RevocationChecks = revocationCheck ? 1u : 0u,
        UnionChoice = UnionChoiceFile,
        File = fileInfoPtr,
        StateAction = 1u,
        ProviderFlags = revocationCheck ? CacheOnlyUrlRetrieval : 0u
      };
      Marshal.StructureToPtr(trustData, trustDataPtr, fDeleteOld: false);
      int result = WinVerifyTrust(new IntPtr(-1), VerifyActionId, trustDataPtr);
      // The structure is read back because the first call fills in StateData, which the second
      // call must carry.
      trustData = Marshal.PtrToStructure<TrustData>(trustDataPtr);
      trustData.StateAction = 2u;
      Marshal.StructureToPtr(trustData, trustDataPtr, fDeleteOld: false);
      WinVerifyTrust(new IntPtr(-1), VerifyActionId, trustDataPtr);
      return result;
    } finally {
      // This frees the path string that StructureToPtr allocated for the LPWStr field before the
      // block itself is freed.
      Marshal.DestroyStructure<TrustFileInfo>(fileInfoPtr);
      Marshal.FreeHGlobal(fileInfoPtr);
      Marshal.FreeHGlobal(trustDataPtr);
    }
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct TrustFileInfo {
    public uint Size;

    [MarshalAs(UnmanagedType.LPWStr)]
    public string FilePath;
    public nint FileHandle;
    public nint KnownSubject;
  }

  private struct TrustData {
    public uint Size;
    public nint PolicyCallbackData;
    public nint SipClientData;
    public uint UiChoice;
    public uint RevocationChecks;
    public uint UnionChoice;
    public nint File;
    public uint StateAction;
    public nint StateData;
    public nint UrlReference;
    public uint ProviderFlags;
    public uint UiContext;
    public nint SignatureSettings;
  }
}
