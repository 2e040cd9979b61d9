using FlowDesk.Infrastructure.Indexing;
using FlowDesk.Infrastructure.Storage;

// Indexes the folder named by the first argument into the index database of the data folder
// named by the second, and prints the final progress.
var paths = IndexDatabasePaths.FromDataDirectory(args[1]);
var progress = await new StandardFileIndexer(new SqliteFileIndex(paths)).IndexRootAsync(args[0]);
Console.WriteLine(progress);
