/*
 * Describes the registry values an install writes for its document type and its managed keys, and
 * moves those values between recorded states in a registry hive. BuildExpectedValues lists each
 * key and value name with its post-install kind and data. CaptureValueBackups records the current
 * state of the entries it judges free to take over. RestoreValueBackups writes the post-install
 * data only where the live value still equals the recorded one, and RestoreValueBackup reverses
 * one entry the same way. Every path goes through ResolveBackupKey, and Clean prunes keys left
 * empty; binary data travels as base64 text, so all comparisons are string comparisons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using GardaTra.Localization;
using GardaTra.Setup;
namespace Core {
    static class ValueRestorer {
        /// <summary>
        /// DocumentTemplateV2 is a minimal JSON document: A4 portrait paper holding a single small
        /// spacer block, ending in a newline.
        /// </summary>
        internal const string DocumentProgId="gardaTra.Document.1",DocumentClassId="{9A84DE41-A5EA-44C3-B895-56673E346B90}",SecondaryClassId="{38C4DACF-4BFD-46F3-A83F-1652D19E4762}",DocumentTemplateV2="{\"schemaVersion\":\"ptp.document/2\",\"paper\":{\"size\":\"A4\",\"orientation\":\"portrait\"},\"blocks\":[{\"type\":\"spacer\",\"size\":\"small\"}]}\n";
        const string DocumentTemplateV1="{\"schemaVersion\":\"ptp.document/1\",\"paper\":{\"size\":\"A4\",\"orientation\":\"portrait\"},\"blocks\":[{\"type\":\"spacer\",\"size\":\"small\"}]}\n";
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(uint eventId,uint flags,IntPtr item1,IntPtr item2);
        /// <summary>
        /// Builds an entry that describes only the post-install state: the value must exist, with
        /// kind t and data v. The key carries the bA prefix that ResolveBackupKey strips and
        /// IsManagedBackup tests for. The before-state fields stay unset until CaptureValueBackups
        /// fills them.
        /// </summary>
        static ValueBackup Expected(string k,string n,string t,object v)=>new ValueBackup{key=Messages.bA()+k,name=n,afterExisted=true,afterKind=t,after=v};
        /// <summary>
        /// Each text helper returns the localized string for language n, or the default language
        /// when n is null. IsOwnedValue calls them once per supported language.
        /// </summary>
        static string TypeText(string n=null)=>NativeLocale.Text(Messages.ba(),Messages.bB(),n);
        static string PrimaryVerbText(string n=null)=>NativeLocale.Text(Messages.bb(),Messages.bC(),n);
        static string SecondaryVerbText(string n=null)=>NativeLocale.Text(Messages.bc(),Messages.bD(),n);
        static string ApplicationText(string n=null)=>NativeLocale.Text(Messages.bd(),Messages.bE(),n);
        /// <summary>
        /// Rebuilt on every call, so ResolveBackupKey and CaptureValueBackups always work from the
        /// current plan's executable path. The order of entries is the order in which they are
        /// captured and applied.
        /// </summary>
        static List<ValueBackup> BuildExpectedValues(InstallPlan d) {
            var r=Messages.be();
            // Two command strings share the BH prefix and the executable path and differ only in
            // their suffix (bF or Bh). Each is written under several keys below.
            var c=Messages.BH()+d.ExecutablePath+Messages.bF();
            var i=Messages.BH()+d.ExecutablePath+Messages.Bh();
            var values=new List<ValueBackup> {
                Expected(Messages.bf(),Messages.D(),Messages.aY(),TypeText()),Expected(Messages.bf(),Messages.bG(),Messages.aY(),Messages.aP()),Expected(Messages.bg(),Messages.D(),Messages.aY(),i),Expected(Messages.bH(),Messages.D(),Messages.aY(),Messages.bh()),Expected(Messages.bI(),Messages.D(),Messages.aY(),c),Expected(r,Messages.bi(),Messages.aY(),Messages.l()),Expected(r+Messages.bJ(),Messages.D(),Messages.aY(),i),Expected(r+Messages.bj(),Messages.D(),Messages.aY(),c),Expected(Messages.bK(),Messages.D(),Messages.aY(),Messages.bf()),Expected(Messages.bk(),Messages.bL(),Messages.bl(),Convert.ToBase64String(Encoding.UTF8.GetBytes(Messages.bM()))),Expected(Messages.bm(),Messages.bL(),Messages.bl(),Convert.ToBase64String(Encoding.UTF8.GetBytes(Messages.bM())))
            };
            var o=Path.Combine(d.InstallDirectory,Messages.@as());
            // Each of the two verbs gets three entries: a display text (the primary or secondary
            // text, chosen by verb), a command default pointing at file o, and one more bo-subkey
            // value.
            foreach(var p in new[]{Messages.bN(),Messages.bn()}) {
                values.Add(Expected(Messages.bO()+p,Messages.D(),Messages.aY(),p==Messages.bN()?PrimaryVerbText():SecondaryVerbText()));
                values.Add(Expected(Messages.bO()+p+Messages.bo(),Messages.D(),Messages.aY(),o));
                values.Add(Expected(Messages.bO()+p+Messages.bo(),Messages.bP(),Messages.aY(),Messages.bp()));
            }
            values.Add(Expected(Messages.bQ(),Messages.bq(),Messages.aY(),Messages.bR()));
            foreach(var progId in new[]{Messages.bf(),Messages.bK()}) {
                values.Add(Expected(progId+Messages.br(),Messages.D(),Messages.aY(),Messages.bN()));
                values.Add(Expected(progId+Messages.bS(),Messages.D(),Messages.aY(),Messages.bn()));
            }
            // Built without Expected, so this key has no prefix. ResolveBackupKey maps it to
            // UnrootedValueKey, and IsManagedBackup accepts it by exact match.
            values.Add(new ValueBackup{key=Messages.bs(),name=Messages.bN(),afterExisted=true,afterKind=Messages.aY(),after=PrimaryVerbText()});
            // Each managed key contributes six entries: a value under its own bT subkey, a named
            // value under r+bt, and four values under the bU…bu key and its bX child.
            foreach(var managedKey in ManagedValueKeys) {
                values.Add(Expected(managedKey+Messages.bT(),Messages.bf(),Messages.aY(),Messages.D()));
                values.Add(Expected(r+Messages.bt(),managedKey,Messages.aY(),Messages.D()));
                var u=Messages.bU()+managedKey+Messages.bu();
                values.Add(Expected(u,Messages.bV(),Messages.aY(),ApplicationText()));
                values.Add(Expected(u,Messages.bv(),Messages.aY(),i));
                values.Add(Expected(u,Messages.bW(),Messages.aY(),Messages.bw()));
                values.Add(Expected(u+Messages.bX(),Messages.D(),Messages.aY(),Messages.BH()+d.ExecutablePath+Messages.bx()));
            }
            return values;
        }
        internal static string ResolveBackupKey(InstallPlan d,ValueBackup v) {
            // Throws for null or for any key and name pair not produced by BuildExpectedValues, so
            // a backup can only address the registry locations this installer writes.
            if(v==null||!BuildExpectedValues(d).Any(x=>x.key==v.key&&x.name==v.name)) throw new SetupException(Messages.Bb());
            if(v.key==Messages.bs()) return d.UnrootedValueKey;
            // Drops the first eight characters of the stored key and places the rest under
            // RegistryRootKey joined by bY.
            return d.RegistryRootKey+Messages.bY()+v.key.Substring(8);
        }
        /// <summary>
        /// Checks shape only, not membership; ResolveBackupKey does the full check.
        /// </summary>
        internal static bool IsManagedBackup(ValueBackup v)=>v!=null&&(v.key==Messages.bs()||(v.key!=null&&v.key.StartsWith(Messages.bA(),StringComparison.Ordinal)));
        /// <summary>
        /// For the bl kind, turns a byte array into base64 text; every other kind passes through
        /// unchanged. For example, bytes {1,2} become "AQI=", and DecodeRegistryValue turns them
        /// back.
        /// </summary>
        internal static object EncodeRegistryValue(object o,string k)=>k==Messages.bl()? Convert.ToBase64String((byte[])o) : o;
        internal static object DecodeRegistryValue(object o,string k)=>k==Messages.bl()? Convert.FromBase64String(Convert.ToString(o)) : o;
        /// <summary>
        /// Compares through Convert.ToString, so null and an empty string count as equal.
        /// </summary>
        static bool Equal(object a,object b)=>string.Equals(Convert.ToString(a),Convert.ToString(b),StringComparison.Ordinal);
        /// <summary>
        /// With wasPresent, matches only when the kind's enum name equals wantedKind and the
        /// encoded data is equal. Without it, matches when the value or its whole key is missing.
        /// </summary>
        internal static bool IsValueMatching(RegistryKey hive,string p,string n,bool wasPresent,string wantedKind,object wantedData) {
            using(var k=hive.OpenSubKey(p)) {
                // DoNotExpandEnvironmentNames keeps expandable strings as written, so they compare
                // with the stored text rather than an expanded path.
                var value=k==null?null:k.GetValue(n,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                return wasPresent? (value!=null&&k.GetValueKind(n).ToString()==wantedKind&&Equal(EncodeRegistryValue(value,wantedKind),wantedData)) : value==null;
            }
        }
        static bool IsAbsentOrOwned(RegistryKey h,string p,ValueBackup v) {
            using(var k=h.OpenSubKey(p)) {
                var value=k==null?null:k.GetValue(v.name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                return value==null || IsOwnedValue(v,k.GetValueKind(v.name).ToString(),value);
            }
        }
        static string ExpectedText(ValueBackup v,string n) {
            if(v.key==Messages.by()&&v.name==Messages.D()) return TypeText(n);
            if(v.key==Messages.bZ()&&v.name==Messages.D()||v.key==Messages.bs()&&v.name==Messages.bN()) return PrimaryVerbText(n);
            if(v.key==Messages.bz()&&v.name==Messages.D()) return SecondaryVerbText(n);
            if(v.key.StartsWith(Messages.CA(),StringComparison.Ordinal)&&v.key.EndsWith(Messages.bu(),StringComparison.Ordinal)&&v.name==Messages.bV()) return ApplicationText(n);
            return null;
        }
        /// <summary>
        /// A value counts as ours when its kind matches and its data equals the post-install data.
        /// On bl values named bL under keys ending in Ca, it also counts when it equals
        /// AlternateBinaryValue. A string value also counts when it equals the localized text for
        /// any supported language, so text written under another UI language is still recognized.
        /// </summary>
        static bool IsOwnedValue(ValueBackup v,string k,object value) {
            if(k!=v.afterKind) {
                return false;
            }
            var data=EncodeRegistryValue(value,k);
            if(Equal(data,v.after)) return true;
            if(k==Messages.bl()&&v.name==Messages.bL()&&v.key.EndsWith(Messages.Ca(),StringComparison.Ordinal)) return Equal(data,AlternateBinaryValue);
            return k==Messages.aY()&&NativeLocale.Languages.Any(l=>{var expect=ExpectedText(v,l.Code);return expect!=null&&Equal(value,expect);});
        }
        static bool IsPresentAndOwned(RegistryKey h,string p,ValueBackup v) {
            using(var k=h.OpenSubKey(p)) {
                var value=k==null?null:k.GetValue(v.name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                return value!=null && IsOwnedValue(v,k.GetValueKind(v.name).ToString(),value);
            }
        }
        /// <summary>
        /// Reads from the 64-bit view on a 64-bit OS. The default value must be a non-empty string
        /// other than bf; a non-string value gives false.
        /// </summary>
        static bool IsRegisteredToOther(InstallPlan d) {
            using(var h=d.IsPerUserInstall? FileOps.UserRegistry : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var k=h.OpenSubKey(d.RegistrySubPath+Messages.CB())) {
                    var value=k==null?null:k.GetValue(Messages.D(),null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                    return value!=null&&!string.IsNullOrEmpty(value as string)&&!string.Equals(value as string,Messages.bf(),StringComparison.Ordinal);
                }
            }
        }
        /// <summary>
        /// Value names are matched case-insensitively; finding any one of the three names is enough
        /// to return true.
        /// </summary>
        static bool HasOwnedArtifacts(RegistryKey h,string p) {
            using(var k=h.OpenSubKey(p,false)) {
                if(k==null) return false;
                foreach(var n in new[]{Messages.Cb(),Messages.CC(),Messages.Cc()})
                {
                    if(k.GetValueNames().Any(x=>StringComparer.OrdinalIgnoreCase.Equals(x,n)))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        static bool HasRegisteredValues(InstallPlan d) {
            using(var h=d.IsPerUserInstall? FileOps.UserRegistry : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var k=h.OpenSubKey(d.RegistrySubPath+Messages.CD())) {
                    return k!=null && k.ValueCount!=0;
                }
            }
        }
        internal static List<ValueBackup> CaptureValueBackups(InstallPlan d,bool shellScoped) {
            var backups=new List<ValueBackup>();
            var q=BuildExpectedValues(d);
            using(var h=FileOps.UserRegistry) {
                // If any expected value under the by or Ec prefixes holds foreign data, nothing is
                // captured and the list comes back empty.
                if(!shellScoped && q.Where(x=>x.key.StartsWith(Messages.by(),StringComparison.Ordinal)||x.key.StartsWith(Messages.Ec(),StringComparison.Ordinal)).Any(x=>!IsAbsentOrOwned(h,ResolveBackupKey(d,x),x)))
                    return backups;
                var first=q.First(x=>x.key==Messages.ED()&&x.name==Messages.D());
                // The first entry is taken when it already holds bf, or when no other registration
                // exists and the value is absent or ours.
                var firstIsOwned=IsValueMatching(h,ResolveBackupKey(d,first),Messages.D(),true,Messages.aY(),Messages.bf()) || !IsRegisteredToOther(d)&&IsAbsentOrOwned(h,ResolveBackupKey(d,first),first);
                foreach(var v in q) {
                    var p=ResolveBackupKey(d,v);
                    var shellDefault=v.key==Messages.Cd();
                    // Outside shellScoped mode, an entry is kept only when every condition holds.
                    // The first and shell-default entries need firstIsOwned, and the shell default
                    // also needs no registered values. Keys ending in Ca must carry no owned
                    // artifacts, and the value itself must be absent or ours.
                    if(!(shellScoped || (v!=first||firstIsOwned)&&(!shellDefault||firstIsOwned&&!HasRegisteredValues(d))&&(!v.key.EndsWith(Messages.Ca(),StringComparison.Ordinal)||!HasOwnedArtifacts(h,p))&&IsAbsentOrOwned(h,p,v))) continue;
                    if(!shellScoped&&v.key.StartsWith(Messages.CA(),StringComparison.Ordinal)) {
                        // Cuts the last eight characters when the key ends in bX. The key and its
                        // bX child are then treated as one group that is taken whole or not at
                        // all.
                        var exactRoot=v.key.EndsWith(Messages.bX(),StringComparison.Ordinal)? v.key.Substring(0,v.key.Length-8) : v.key;
                        if(q.Where(x=>x.key==exactRoot||x.key==exactRoot+Messages.bX()).Any(x=>!IsAbsentOrOwned(h,ResolveBackupKey(d,x),x))) continue;
                    }
                    using(var k=h.OpenSubKey(p)) {
                        var value=k==null?null:k.GetValue(v.name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if(shellScoped&&!IsPresentAndOwned(h,p,v)) continue;
                        // Fills in the before-state on the shared entry object: whether the value
                        // existed, its kind name (aY when absent) and its encoded data.
                        v.existed=value!=null;
                        v.kind=value==null?Messages.aY():k.GetValueKind(v.name).ToString();
                        v.value=value==null?null:EncodeRegistryValue(value,v.kind);
                        // In shellScoped mode, only present values we own are recorded, and their
                        // target becomes "absent". Applying the list therefore deletes them.
                        if(shellScoped) {
                            v.afterExisted=false;
                            v.afterKind=Messages.aY();
                            v.after=null;
                        }
                        backups.Add(v);
                    }
                }
            }
            return backups;
        }
        internal static void RestoreValueBackups(InstallPlan d,List<ValueBackup> backups) {
            using(var h=FileOps.UserRegistry) {
                foreach(var v in backups) {
                    var p=ResolveBackupKey(d,v);
                    // Skips any entry whose live value no longer equals the recorded before-state,
                    // so changes made by others since capture are kept.
                    if(!IsValueMatching(h,p,v.name,v.existed,v.kind,v.value)) continue;
                    using(var k=h.CreateSubKey(p)) {
                        // Kinds are stored as RegistryValueKind names, so Enum.Parse turns them
                        // back into the enum.
                        if(v.afterExisted) k.SetValue(v.name,DecodeRegistryValue(v.after,v.afterKind),(RegistryValueKind)Enum.Parse(typeof(RegistryValueKind),v.afterKind));
                        else k.DeleteValue(v.name,false);
                    }
                    Clean(h,d,p);
                }
            }
        }
        internal static void ValidateValueBackup(InstallPlan d,ValueBackup v) {
            ResolveBackupKey(d,v);
            // Only the aY and bl kinds are allowed, and binary payloads may decode to at most
            // 65536 bytes. Malformed base64 raises FormatException from Convert rather than
            // SetupException.
            if(!new[]{Messages.aY(),Messages.bl()}.Contains(v.kind)||!new[]{Messages.aY(),Messages.bl()}.Contains(v.afterKind)||v.kind==Messages.bl()&&Convert.FromBase64String(Convert.ToString(v.value)).Length>65536||v.afterKind==Messages.bl()&&Convert.FromBase64String(Convert.ToString(v.after)).Length>65536) throw new SetupException(Messages.Bb());
        }
        internal static void RestoreValueBackup(InstallPlan d,RegistryKey hive,ValueBackup v) {
            var p=ResolveBackupKey(d,v);
            // Reverts only while the live value still equals the post-install state. It then
            // restores the recorded value, or deletes the value if it did not exist before.
            if(!IsValueMatching(hive,p,v.name,v.afterExisted,v.afterKind,v.after)) return;
            using(var k=hive.CreateSubKey(p)) {
                if(v.existed) k.SetValue(v.name,DecodeRegistryValue(v.value,v.kind),(RegistryValueKind)Enum.Parse(typeof(RegistryValueKind),v.kind));
                else k.DeleteValue(v.name,false);
            }
            Clean(hive,d,p);
        }
        static void Clean(RegistryKey h,InstallPlan d,string p) {
            // Walks upward one path segment at a time, deleting each key that has no values and no
            // subkeys. It stops at the first key that is non-empty or missing, or once the path
            // leaves RegistryRootKey+bY.
            for(;p.StartsWith(d.RegistryRootKey+Messages.bY(),StringComparison.Ordinal);p=p.Substring(0,p.LastIndexOf('\\'))) {
                using(var k=h.OpenSubKey(p)) {
                    if(k==null||k.ValueCount!=0||k.SubKeyCount!=0) break;
                }
                h.DeleteSubKey(p,false);
            }
        }
        internal static void NotifyShellAssociationChanged(InstallPlan d) {
            // shell32 is absent outside Windows (Mono), where there is no shell to notify.
            try { SHChangeNotify(134217728u,0u,IntPtr.Zero,IntPtr.Zero); } catch(DllNotFoundException) { }
        }
        /// <summary>
        /// The base64 form of CE's UTF-8 bytes, accepted by IsOwnedValue as a second owned form of
        /// the bL binary values.
        /// </summary>
        static readonly string AlternateBinaryValue=Convert.ToBase64String(Encoding.UTF8.GetBytes(Messages.CE()));
        /// <summary>
        /// Each name here expands into six entries in BuildExpectedValues, and CaptureValueBackups
        /// captures each group as a whole.
        /// </summary>
        internal static readonly string[] ManagedValueKeys=new[]{Messages.bK(),Messages.Ce(),Messages.CF(),Messages.Cf(),Messages.CG(),Messages.Cg(),Messages.CH(),Messages.Ch(),Messages.CI(),Messages.Ci(),Messages.CJ(),Messages.Cj(),Messages.CK(),Messages.Ck(),Messages.CL(),Messages.Cl(),Messages.CM(),Messages.Cm(),Messages.CN(),Messages.Cn(),Messages.CO(),Messages.Co(),Messages.CP(),Messages.Cp(),Messages.CQ(),Messages.Cq(),Messages.CR(),Messages.Cr(),Messages.CS(),Messages.Cs(),Messages.CT(),Messages.Ct(),Messages.CU(),Messages.Cu(),Messages.CV(),Messages.Cv(),Messages.CW(),Messages.Cw(),Messages.CX(),Messages.Cx(),Messages.CY(),Messages.Cy(),Messages.CZ(),Messages.Cz(),Messages.cA(),Messages.ca(),Messages.cB(),Messages.cb(),Messages.cC(),Messages.cc(),Messages.cD(),Messages.cd(),Messages.cE(),Messages.ce()};
    }
}
