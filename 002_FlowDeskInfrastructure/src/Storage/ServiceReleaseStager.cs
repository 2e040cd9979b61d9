/*
 * Copies every file under source into a new GUID-named folder under releases and returns that
 * folder's path. It fails before copying if the named executable is missing. Each copy is written
 * through to disk, then re-read and compared to its source by SHA-256. A failure leaves the partly
 * filled folder in place.
 */
using System.Security.Cryptography;
namespace FlowDesk.Infrastructure.Storage;
public static class ServiceReleaseStager {
 public static async Task<string> StageAsync(string source,string releases,string executable,CancellationToken token=default){
  var sourceRoot=Path.GetFullPath(source);
  var destination=Path.Combine(Path.GetFullPath(releases),Guid.NewGuid().ToString("N"));
  if(!File.Exists(Path.Combine(sourceRoot,executable)))throw new FileNotFoundException("서비스 실행 파일이 없습니다.",executable);
  Directory.CreateDirectory(destination);
  foreach(var sourceFile in Directory.EnumerateFiles(sourceRoot,"*",SearchOption.AllDirectories)){
   token.ThrowIfCancellationRequested();var relative=Path.GetRelativePath(sourceRoot,sourceFile);var target=Path.GetFullPath(Path.Combine(destination,relative));
   // The resolved target must stay under the new folder; any other path is rejected.
   if(!target.StartsWith(destination+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("배포 파일 경로가 잘못되었습니다.");
   Directory.CreateDirectory(Path.GetDirectoryName(target)!);
   await using(var input=new FileStream(sourceFile,FileMode.Open,FileAccess.Read,FileShare.Read)){
    // CreateNew refuses to overwrite an existing file, and Flush(true) makes sure the bytes are on
    // disk before the hash check.
    await using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.WriteThrough)){
     await input.CopyToAsync(output,token).ConfigureAwait(false);await output.FlushAsync(token).ConfigureAwait(false);output.Flush(true);
    }
    // The source stream is rewound to hash the whole file, and the copy is reopened so that its
    // hash comes from the data as written.
    input.Position=0;var originalHash=await SHA256.HashDataAsync(input,token).ConfigureAwait(false);await using var copied=File.OpenRead(target);var copiedHash=await SHA256.HashDataAsync(copied,token).ConfigureAwait(false);
    if(!CryptographicOperations.FixedTimeEquals(originalHash,copiedHash))throw new IOException("서비스 배포 파일 검증 실패: "+relative);
   }
  }
  return destination;
 }
}
