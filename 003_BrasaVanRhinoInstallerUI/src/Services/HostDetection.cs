/*
 * Decides, for each Rhino major version 6 to 9, whether an installed copy can serve as a host.
 * Detect runs DetectOne per major. DetectOne reads the install key from the 64-bit registry view,
 * checks the install and system paths and turns them into candidate Rhino.exe paths. It then reads
 * each candidate's PE header and file version and grades it against that major's minimum from an
 * embedded matrix resource. Registry and executable access go through interfaces that the
 * three-argument constructor accepts, and an exception while checking one major only marks that
 * major Inaccessible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
namespace BrasaVan.Rhino.Installer.UI.Services {
 internal sealed class HostInstallLocation { public HostInstallLocation(string installPath,string systemPath){InstallPath=installPath;SystemPath=systemPath;} public string InstallPath{get;} public string SystemPath{get;} }
 internal sealed class HostExecutableMetadata { public HostExecutableMetadata(Version version,bool isX64){Version=version;IsX64=isX64;} public Version Version{get;} public bool IsX64{get;} }
 /// <summary>
 /// SystemDirectory is set only for an eligible host. ToString gives, for example, "Rhino 8:
 /// TooOld".
 /// </summary>
 internal sealed class RhinoHostInstallation { public RhinoHostInstallation(int major,HostEligibilityReason reason,Version observedVersion=null,bool isX64=false,string systemDirectory=null){Major=major;Reason=reason;ObservedVersion=observedVersion;IsX64=isX64;SystemDirectory=systemDirectory;} public int Major{get;} public HostEligibilityReason Reason{get;} public Version ObservedVersion{get;} public bool IsX64{get;} public string SystemDirectory{get;} public bool IsEligible=>Reason==HostEligibilityReason.Eligible;public override string ToString()=>"Rhino "+Major+": "+Reason; }
 internal sealed class HostDetection {
  /// <summary>
  /// _minimums always has keys 6 to 9, and a value may be null.
  /// </summary>
  readonly IReadOnlyDictionary<int,Version> _minimums;readonly IHostRegistryReader _registry;readonly IHostExecutableReader _executables;
  /// <summary>
  /// A missing resource throws InvalidOperationException before the matrix constructor's own error
  /// handling is reached.
  /// </summary>
  public HostDetection():this(ReadEmbeddedMatrix(),new Registry64Reader(),new ExecutableReader()){}
  /// <summary>
  /// Any parse failure becomes one fixed ArgumentException. A null minimum later yields
  /// BaselineUnverified.
  /// </summary>
  public HostDetection(string matrix,IHostRegistryReader registry,IHostExecutableReader executables){_registry=registry??throw new ArgumentNullException("registry");_executables=executables??throw new ArgumentNullException("executables");try{var parsed=HostMatrix.Parse(matrix);_minimums=new Dictionary<int,Version>{{6,parsed.Minimum(6)},{7,parsed.Minimum(7)},{8,parsed.Minimum(8)},{9,parsed.Minimum(9)}};}catch{throw new ArgumentException("RHINO-INSTALL: INVALID_HOST_MATRIX");}}
  /// <summary>
  /// Always returns four entries, in the order 6, 7, 8, 9.
  /// </summary>
  public IReadOnlyList<RhinoHostInstallation> Detect(){var result=new List<RhinoHostInstallation>(4);foreach(int major in new[]{6,7,8,9})result.Add(DetectOne(major));return result.AsReadOnly();}
  /// <summary>
  /// The case-insensitive set merges the two registry paths when they resolve to the same file. Two
  /// distinct files give AmbiguousInstallation even if both are eligible. The first failed check
  /// wins: a file versioned 8.x under the 7 key is WrongMajor whatever its architecture, and 8.1
  /// against a minimum of 8.2 is TooOld.
  /// </summary>
  RhinoHostInstallation DetectOne(int major){try{var location=_registry.Read(major);if(location==null)return new RhinoHostInstallation(major,HostEligibilityReason.NotInstalled);var candidates=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(!AddCandidate(location.InstallPath,true,candidates)||!AddCandidate(location.SystemPath,false,candidates)||candidates.Count==0)return new RhinoHostInstallation(major,HostEligibilityReason.InvalidRegistryValue);var installations=new List<RhinoHostInstallation>();foreach(string path in candidates){var metadata=_executables.Read(path);var reason=metadata==null?HostEligibilityReason.ExecutableMissing:metadata.Version==null?HostEligibilityReason.InvalidExecutable:metadata.Version.Major!=major?HostEligibilityReason.WrongMajor:!metadata.IsX64?HostEligibilityReason.WrongArchitecture:_minimums[major]==null?HostEligibilityReason.BaselineUnverified:metadata.Version<_minimums[major]?HostEligibilityReason.TooOld:HostEligibilityReason.Eligible;installations.Add(new RhinoHostInstallation(major,reason,metadata?.Version,metadata!=null&&metadata.IsX64,reason==HostEligibilityReason.Eligible?Path.GetDirectoryName(path):null));}return installations.Count==1?installations[0]:new RhinoHostInstallation(major,HostEligibilityReason.AmbiguousInstallation);}catch{return new RhinoHostInstallation(major,HostEligibilityReason.Inaccessible);}}
  /// <summary>
  /// An empty or null value counts as unset and adds nothing. Otherwise only absolute drive paths
  /// pass: "\\server\share" fails at the colon check, "C:relative" fails the separator check, and
  /// any further colon fails. The segment check skips the drive and allows empty segments from
  /// doubled separators. For example, "C:\Rhino 8\" as InstallPath becomes "C:\Rhino
  /// 8\System\Rhino.exe".
  /// </summary>
  static bool AddCandidate(string value,bool isRoot,ISet<string> candidates){if(value==null||value.Length==0)return true;if(value.Length>1024||value.Length<3||!char.IsLetter(value[0])||value[1]!=':'||(value[2]!='\\'&&value[2]!='/')||value.IndexOfAny(new[]{'%','*','?','"','<','>','|'})>=0||value.IndexOf(':',2)>=0)return false;foreach(string segment in value.Replace('/','\\').Split('\\').Skip(1))if(segment=="."||segment==".."||(segment.Length>0&&(segment.EndsWith(" ",StringComparison.Ordinal)||segment.EndsWith(".",StringComparison.Ordinal))))return false;string full=Path.GetFullPath(value).TrimEnd('\\','/');candidates.Add(Path.Combine(full,isRoot?"System\\Rhino.exe":"Rhino.exe"));return true;}
  /// <summary>
  /// The resource name must match exactly, or the lookup returns null and this throws.
  /// </summary>
  static string ReadEmbeddedMatrix(){using(var stream=typeof(HostDetection).Assembly.GetManifestResourceStream("BrasaVan.Rhino.Installer.HostMatrix.json")??throw new InvalidOperationException("RHINO-INSTALL: HOST_MATRIX_UNAVAILABLE"))using(var reader=new StreamReader(stream))return reader.ReadToEnd();}
  /// <summary>
  /// The Install key is opened read-only in the 64-bit view. A missing key gives null, which means
  /// NotInstalled. Values are read without expanding environment names, so a "%" path stays literal
  /// and AddCandidate rejects it. A non-string value throws, which DetectOne turns into
  /// Inaccessible.
  /// </summary>
  sealed class Registry64Reader:IHostRegistryReader{public HostInstallLocation Read(int major){using(var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))using(var key=machine.OpenSubKey("SOFTWARE\\McNeel\\Rhinoceros\\"+major+".0\\Install",false)){if(key==null)return null;return new HostInstallLocation(ReadString(key,"InstallPath"),ReadString(key,"Path"));}}static string ReadString(RegistryKey key,string name){var value=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);if(value!=null&&!(value is string))throw new InvalidDataException();return (string)value;}}
  /// <summary>
  /// A missing file or directory returns null, which means ExecutableMissing. A failed header check
  /// returns a null version, which means InvalidExecutable. The offset bound keeps the read
  /// at peOffset+24 inside the file. Other I/O errors propagate and become Inaccessible.
  /// </summary>
  sealed class ExecutableReader:IHostExecutableReader{public HostExecutableMetadata Read(string path){try{using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))using(var reader=new BinaryReader(stream)){if(stream.Length<64||reader.ReadUInt16()!=0x5A4D)return new HostExecutableMetadata(null,false);stream.Position=0x3C;int peOffset=reader.ReadInt32();if(peOffset<64||peOffset>stream.Length-26)return new HostExecutableMetadata(null,false);stream.Position=peOffset;if(reader.ReadUInt32()!=0x4550)return new HostExecutableMetadata(null,false);bool x64=reader.ReadUInt16()==0x8664;stream.Position=peOffset+24;bool valid=reader.ReadUInt16()==0x20B;var info=System.Diagnostics.FileVersionInfo.GetVersionInfo(path);return new HostExecutableMetadata(new Version(info.FileMajorPart,info.FileMinorPart,info.FileBuildPart,info.FilePrivatePart),x64&&valid);}}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}}} }
}
