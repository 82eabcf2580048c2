/*
 * Stores, loads and removes one remembered login as JSON in a macOS keychain generic-password
 * item, calling CoreFoundation and Security through P/Invoke. Each public call builds a fresh
 * query keyed by the service name and a fixed account, makes one SecItem call, then releases the
 * CoreFoundation objects it created. Valid checks records before writing and after reading.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace MimeRen.Services;

public sealed class MacRememberedAccount
{
    const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", SEC = "/System/Library/Frameworks/Security.framework/Security";
    readonly string service;
    /// <summary>
    /// CFStrings made by Put for the current query. The dictionary is created with null callbacks
    /// and does not retain them, so they stay here until Free releases and clears them.
    /// </summary>
    readonly List<nint> owned = [];
    public MacRememberedAccount(string service = "network.valvoro.client.remembered-session") => this.service = service;
    static readonly Lazy<nint> security = new(()=>NativeLibrary.Load(SEC)), foundation=new(()=>NativeLibrary.Load(CF));
    /// <summary>
    /// These frameworks export their key constants as global variables, so GetExport returns the
    /// variable's address and ReadIntPtr loads the CFStringRef or CFBoolean stored there.
    /// </summary>
    static nint S(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(security.Value,name));
    static nint F(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(foundation.Value,name));
    /// <summary>
    /// Other platforms throw here, before any native call. The caller must pass the result to Free.
    /// </summary>
    nint Query(){ if(!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Beni hatırla macOS Anahtar Zinciri gerektirir."); var d=CFDictionaryCreateMutable(0,0,0,0); Set(d,"kSecClass",S("kSecClassGenericPassword")); Put(d,"kSecAttrService",service); Put(d,"kSecAttrAccount","ValvoRo"); return d; }
    void Put(nint d,string key,string value){var v=CFStringCreateWithCString(0,value,0x08000100);owned.Add(v);CFDictionarySetValue(d,S(key),v);} void Set(nint d,string key,nint value)=>CFDictionarySetValue(d,S(key),value);
    void Free(nint d){CFRelease(d);foreach(var p in owned)CFRelease(p);owned.Clear();}
    static void Ensure(int status){ if(status!=0) throw new IOException("macOS Anahtar Zinciri erişimi tamamlanamadı ("+status+").");}
    /// <summary>
    /// With allowInteraction false, the query asks the keychain to fail instead of prompting.
    /// Status -25300 returns null and other failures throw. Payloads outside 1..32768 bytes, or
    /// records failing Valid, throw, and the copied bytes are zeroed after parsing.
    /// </summary>
    public RememberedAccount? Read(bool allowInteraction=true){var query=Query();nint result=0;try{if(!allowInteraction)Set(query,"kSecUseAuthenticationUI",S("kSecUseAuthenticationUIFail"));Set(query,"kSecReturnData",F("kCFBooleanTrue"));Set(query,"kSecMatchLimit",S("kSecMatchLimitOne"));var status=SecItemCopyMatching(query,out result);if(status==-25300)return null;Ensure(status);var length=CFDataGetLength(result);if(length<=0||length>32768)throw new IOException("Kayıtlı oturum geçersiz.");var bytes=new byte[(int)length];Marshal.Copy(CFDataGetBytePtr(result),bytes,0,bytes.Length);try{var account=JsonSerializer.Deserialize<RememberedAccount>(bytes);if(account is null||!Valid(account))throw new IOException("Kayıtlı oturum geçersiz.");return account;}finally{Array.Clear(bytes);}}finally{if(result!=0)CFRelease(result);Free(query);}}
    /// <summary>
    /// A username must be 1 to 16 ASCII letters, digits or underscores, so "ab_1" passes and "a-b"
    /// fails. The token must be non-blank and at most 16000 chars.
    /// </summary>
    static bool Valid(RememberedAccount a)=>Regex.IsMatch(a.Username,"^[A-Za-z0-9_]{1,16}$")&&!string.IsNullOrWhiteSpace(a.RefreshToken)&&a.RefreshToken.Length<=16000;
    /// <summary>
    /// Updates the item first. On -25300 it puts the data into the query and adds a new item. The
    /// JSON buffer is zeroed afterwards.
    /// </summary>
    public void Write(RememberedAccount account){if(!Valid(account))throw new ArgumentException("Geçersiz oturum.");var query=Query();var json=JsonSerializer.SerializeToUtf8Bytes(account);var data=CFDataCreate(0,json,json.Length);var update=CFDictionaryCreateMutable(0,0,0,0);try{CFDictionarySetValue(update,S("kSecValueData"),data);var status=SecItemUpdate(query,update);if(status==-25300){CFDictionarySetValue(query,S("kSecValueData"),data);status=SecItemAdd(query,0);}Ensure(status);}finally{CFRelease(update);CFRelease(data);Free(query);Array.Clear(json);}}
    /// <summary>
    /// A -25300 status is not treated as an error.
    /// </summary>
    public void Delete(){var query=Query();try{var status=SecItemDelete(query);if(status!=-25300)Ensure(status);}finally{Free(query);}}
    [DllImport(CF)]static extern nint CFStringCreateWithCString(nint allocator,string value,uint encoding);[DllImport(CF)]static extern nint CFDictionaryCreateMutable(nint allocator,nint capacity,nint keys,nint values);[DllImport(CF)]static extern void CFDictionarySetValue(nint dictionary,nint key,nint value);[DllImport(CF)]static extern nint CFDataCreate(nint allocator,byte[] data,nint length);[DllImport(CF)]static extern nint CFDataGetLength(nint data);[DllImport(CF)]static extern nint CFDataGetBytePtr(nint data);[DllImport(CF)]static extern void CFRelease(nint value);
    [DllImport(SEC)]static extern int SecItemCopyMatching(nint query,out nint result);[DllImport(SEC)]static extern int SecItemAdd(nint attributes,nint result);[DllImport(SEC)]static extern int SecItemUpdate(nint query,nint attributes);[DllImport(SEC)]static extern int SecItemDelete(nint query);
}
