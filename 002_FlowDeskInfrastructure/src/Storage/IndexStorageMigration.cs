/*
 * Moves a SQLite index database and its root-list files from a source data directory into a target
 * directory, while keeping the replaced target recoverable. Prepare holds the source's writer and
 * schema lock files, copies the database into a staging folder inside a per-run recovery
 * directory, and rewrites the copy's exclusion scope for the new location. It then moves any
 * existing target aside and moves the stage into the target's place. Each phase is written to
 * migration.json in the recovery directory. After Prepare returns, callers finish with Complete or
 * undo with Rollback.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Collections.Concurrent;
namespace FlowDesk.Infrastructure.Storage;
public sealed class IndexStorageMigration {
 /// <summary>
 /// Set only after the stage has been moved into the target; Rollback uses it to know that the
 /// target now holds new data that must be moved out.
 /// </summary>
 private bool _promoted;
 public string SourceDirectory { get; }
 public string TargetDirectory { get; }
 public string RecoveryDirectory { get; }
 public string PreviousTargetDirectory => Path.Combine(RecoveryDirectory,"previous-common-data");
 /// <summary>
 /// Paths are made absolute with no trailing separator so the later equality and prefix checks
 /// compare like with like. The recovery folder sits beside the target and is named with UTC time
 /// plus a GUID, so two runs in the same second still get different folders.
 /// </summary>
 private IndexStorageMigration(string source,string target){SourceDirectory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));TargetDirectory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));RecoveryDirectory=Path.Combine(Path.GetDirectoryName(TargetDirectory)!,"StorageMigrations",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));}
 /// <summary>
 /// The marker is looked for in the parent of the data directory, and a missing marker counts as
 /// idle. Opening it with ReadWrite sharing fails only while another handle holds it without
 /// sharing, and that case is reported as work in progress.
 /// </summary>
 public static void EnsureInstallationIdle(string dataDirectory){var marker=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataDirectory))!,"service-install.lock");if(!File.Exists(marker))return;try{using var _=new FileStream(marker,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);}catch(IOException ex){throw new IOException("FlowDesk 설치 또는 색인 이전이 진행 중입니다. 완료 후 앱을 다시 실행하세요.",ex);}}
 /// <summary>
 /// Returns null when nothing should be migrated. An installed service must belong to allowedSid.
 /// Its directory is the source unless it already is the target, and it must contain index.db. With
 /// no service, legacy locations are searched only when the target and its parent have the expected
 /// folder names. One hit is returned; two or more throw.
 /// </summary>
 public static string? SelectSource(string target,IndexServiceRegistration? installed,string allowedSid){
  target=Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
  if(installed is not null){
   if(!installed.AllowedSid.Equals(allowedSid,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("다른 Windows 사용자의 FlowDesk 서비스는 변경할 수 없습니다.");
   if(installed.DataDirectory.Equals(target,StringComparison.OrdinalIgnoreCase))return null;
   if(!File.Exists(Path.Combine(installed.DataDirectory,"index.db")))throw new FileNotFoundException("기존 서비스의 DB를 찾을 수 없어 이전을 중단합니다.",installed.DataDirectory);
   return installed.DataDirectory;
  }
  // An index.db already in the target means the target is in use, so nothing is copied over it.
  if(File.Exists(Path.Combine(target,"index.db")))return null;
  var roaming=Path.GetDirectoryName(target)!;
  if(!Path.GetFileName(roaming).Equals("FlowDesk",StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(target).Equals("Data",StringComparison.OrdinalIgnoreCase))return null;
  var candidates=new List<string>{Path.Combine(roaming,"Desktop","Data")};
  var packages=Path.Combine(Path.GetDirectoryName(roaming)!,"Packages");
  if(Directory.Exists(packages))candidates.AddRange(Directory.EnumerateDirectories(packages,"3E343D86-7BA7-4922-9CD6-16D25195542D_*").Select(path=>Path.Combine(path,"LocalCache","Local","FlowDesk","Data")));
  var found=candidates.Where(path=>File.Exists(Path.Combine(path,"index.db"))).ToArray();return found.Length==0?null:found.Length==1?found[0]:throw new InvalidOperationException("이전 색인 DB가 여러 개입니다. 어느 DB를 사용할지 확인하기 전에는 변경하지 않습니다.");
 }
 /// <summary>
 /// A separator is appended before StartsWith so that C:\X\Data and C:\X\Data2 are not taken as
 /// nested, while C:\X\Data\Sub is.
 /// </summary>
 public static IndexStorageMigration Prepare(string source,string target){var result=new IndexStorageMigration(source,target);if((result.SourceDirectory+Path.DirectorySeparatorChar).StartsWith(result.TargetDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||(result.TargetDirectory+Path.DirectorySeparatorChar).StartsWith(result.SourceDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("색인 이전 원본과 대상은 서로 독립된 폴더여야 합니다.");
  var sourceDatabase=Path.Combine(result.SourceDirectory,"index.db");
  // These using declarations last until Prepare ends, so the source stays locked through
  // promotion. The read-only stream with FileShare.Read keeps writers off index.db.
  using var sourceWriter=Lock(result.SourceDirectory,"index.writer.lock");using var sourceSchema=Lock(result.SourceDirectory,"index.schema.lock");using var lockStream=new FileStream(sourceDatabase,FileMode.Open,FileAccess.Read,FileShare.Read);
  var stage=Path.Combine(result.RecoveryDirectory,"new-data");Directory.CreateDirectory(stage);
  // The backup API copies a consistent snapshot, and both databases are validated. Switching the
  // copy to DELETE journaling leaves a single file with no WAL sidecar to move with it.
  using(var sourceConnection=Open(sourceDatabase,SqliteOpenMode.ReadOnly))using(var destination=Open(Path.Combine(stage,"index.db"),SqliteOpenMode.ReadWriteCreate)){Validate(sourceConnection);sourceConnection.BackupDatabase(destination);result.RebaseStorageExclusion(destination);Validate(destination);using var command=destination.CreateCommand();command.CommandText="PRAGMA journal_mode=DELETE;";command.ExecuteScalar();}
  // Reopening the file with no sharing and calling Flush(true) forces the copy to disk before it
  // is promoted.
  using(var copied=new FileStream(Path.Combine(stage,"index.db"),FileMode.Open,FileAccess.Write,FileShare.None))copied.Flush(true);
  // Missing files are skipped. Only the .json file is parsed, as a syntax check; the .previous
  // file is copied unchecked.
  foreach(var name in new[]{"service-index-roots.json","service-index-roots.json.previous"}){var sourceFile=Path.Combine(result.SourceDirectory,name);if(File.Exists(sourceFile)){var bytes=File.ReadAllBytes(sourceFile);if(name.EndsWith(".json",StringComparison.Ordinal))using(JsonDocument.Parse(bytes)){}File.WriteAllBytes(Path.Combine(stage,name),bytes);}}
  result.WriteRecord("staged");
  // Taking the target's locks and opening its database confirms that nothing is using it. The
  // locks are released before Directory.Move, because the lock files live inside the folder being
  // moved.
  try{if(Directory.Exists(result.TargetDirectory)){using(Lock(result.TargetDirectory,"index.writer.lock")){using(Lock(result.TargetDirectory,"index.schema.lock")){var targetDatabase=Path.Combine(result.TargetDirectory,"index.db");if(File.Exists(targetDatabase))using(new FileStream(targetDatabase,FileMode.Open,FileAccess.Read,FileShare.Read)){}}}Directory.Move(result.TargetDirectory,result.PreviousTargetDirectory);}
   // Any failure in the swap rolls back, which restores the moved-aside target before the
   // exception is rethrown.
   Directory.Move(stage,result.TargetDirectory);result._promoted=true;result.WriteRecord("promoted");return result;
  }catch{result.Rollback();throw;}
 }
 public void Complete()=>WriteRecord("complete");
 /// <summary>
 /// The new data is moved out first so that the previous target can take its name back.
 /// </summary>
 public void Rollback(){if(_promoted){Directory.Move(TargetDirectory,Path.Combine(RecoveryDirectory,"failed-new-data"));_promoted=false;}if(Directory.Exists(PreviousTargetDirectory))Directory.Move(PreviousTargetDirectory,TargetDirectory);WriteRecord("rolled-back");}
 private void WriteRecord(string phase)=>File.WriteAllText(Path.Combine(RecoveryDirectory,"migration.json"),JsonSerializer.Serialize(new{phase,SourceDirectory,TargetDirectory,PreviousTargetDirectory}));
 private static FileStream Lock(string directory,string name)=>new(Path.Combine(directory,name),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
 /// <summary>
 /// Returns early when there is no journal_checkpoint table. Otherwise each row's scope must
 /// exclude exactly the source; anything else throws. The exclusion is rewritten to the target, and
 /// file_entry rows for the target and its subtree are deleted in one transaction. For example,
 /// with a target of C:\U\Data, C:\U\Data\a is removed but C:\U\Data2 is kept.
 /// </summary>
 private void RebaseStorageExclusion(SqliteConnection connection){using var command=connection.CreateCommand();command.CommandText="SELECT count(*) FROM sqlite_schema WHERE name='journal_checkpoint';";if(Convert.ToInt32(command.ExecuteScalar())==0)return;
  // The rows are collected first so that the reader is closed before the updates run on the same
  // command.
  command.CommandText="SELECT volume_root,scope FROM journal_checkpoint;";var updates=new List<(string Volume,string Scope)>();using(var reader=command.ExecuteReader())while(reader.Read()){using var scope=JsonDocument.Parse(reader.GetString(1));var roots=JsonSerializer.Deserialize<string[]>(scope.RootElement.GetProperty("roots"))!;var excluded=JsonSerializer.Deserialize<string[]>(scope.RootElement.GetProperty("excluded"))!;if(excluded.Length!=1||!excluded[0].Equals(SourceDirectory.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("기존 변경 기록의 색인 범위를 확인할 수 없어 이전을 중단합니다.");updates.Add((reader.GetString(0),JsonSerializer.Serialize(new{roots,excluded=new[]{TargetDirectory}})));}
  using var transaction=connection.BeginTransaction();command.Transaction=transaction;command.CommandText="UPDATE journal_checkpoint SET scope=$scope WHERE volume_root=$volume;";foreach(var update in updates){command.Parameters.Clear();command.Parameters.AddWithValue("$scope",update.Scope);command.Parameters.AddWithValue("$volume",update.Volume);command.ExecuteNonQuery();}
  command.CommandText="DELETE FROM file_entry WHERE full_path=$path COLLATE NOCASE OR substr(full_path,1,length($prefix))=$prefix COLLATE NOCASE;";command.Parameters.Clear();command.Parameters.AddWithValue("$path",TargetDirectory);command.Parameters.AddWithValue("$prefix",$"{TargetDirectory}{Path.DirectorySeparatorChar}");command.ExecuteNonQuery();transaction.Commit();}
 /// <summary>
 /// Pooling is off so that disposing the connection releases the file handle, which the later flush
 /// and move depend on.
 /// </summary>
 private static SqliteConnection Open(string path,SqliteOpenMode mode){var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=mode,Pooling=false}.ToString());try{connection.Open();return connection;}catch{connection.Dispose();throw;}}
 /// <summary>
 /// A database passes only if quick_check returns ok, user_version is at most 1, and a file_entry
 /// table exists.
 /// </summary>
 private static void Validate(SqliteConnection connection){using var command=connection.CreateCommand();command.CommandText="PRAGMA quick_check;";if(!string.Equals(command.ExecuteScalar() as string,"ok",StringComparison.Ordinal))throw new InvalidDataException("색인 DB 무결성 검사에 실패했습니다. 원본은 변경하지 않았습니다.");command.CommandText="PRAGMA user_version;";if(Convert.ToInt32(command.ExecuteScalar())>1)throw new NotSupportedException("더 새로운 버전의 색인 DB는 이전하지 않습니다.");command.CommandText="SELECT count(*) FROM sqlite_schema WHERE type='table' AND name='file_entry';";if(Convert.ToInt32(command.ExecuteScalar())!=1)throw new InvalidDataException("FlowDesk 색인 DB가 아닙니다.");}
}
