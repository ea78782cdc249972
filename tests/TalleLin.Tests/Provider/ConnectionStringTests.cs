/*
 * Parses connection strings with TalleLinConnectionStringBuilder and opens a file database from
 * the result. The first test uses short, lower-case and spaced key spellings and expects each
 * typed property to be read. The second expects each string with one unknown key or one refused
 * value to throw an ArgumentException or a type derived from it.
 */
using System.Data;
using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests.Provider;

public class ConnectionStringTests
{
    [Fact]
    public void EveryKeyIsReadInAnySpellingAndAFileDatabaseOpens()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tl");
        // The spellings here include filename, pwd, cachesize and "foreign keys". " 0100 " is read
        // as 100 despite the spaces and leading zero, and "no" becomes false.
        var text = $"filename={path};mode=readwritecreate;cache=shared;pwd=secret;cachesize= 0100 ;timeout=5;" +
                   "synchronous=normal;foreign keys=no;mmapsize=0;SlowQueryMs=0";
        try
        {
            var builder = new TalleLinConnectionStringBuilder(text);
            Assert.Equal((path, TalleLinOpenMode.ReadWriteCreate, TalleLinCacheMode.Shared, 100, 5),
                (builder.DataSource, builder.Mode, builder.Cache, builder.CacheSize, builder.DefaultTimeout));
            Assert.Equal(("secret", TalleLinSynchronousMode.Normal, false, 0L, 0),
                (builder.Password, builder.Synchronous, builder.ForeignKeys, builder.MmapSize, builder.SlowQueryMs));

            // The password is cleared, so the connection opens from the builder's string without
            // one.
            builder.Password = null;
            using var connection = new TalleLinConnection(builder.ConnectionString);
            connection.Open();
            Assert.Equal(ConnectionState.Open, connection.State);
            // The Timeout key becomes each new command's CommandTimeout.
            Assert.Equal(5, connection.CreateCommand().CommandTimeout);
            Assert.True(File.Exists(path));
        }
        finally
        {
            // Every file whose name starts with the database's name is deleted, so files created
            // next to the database are removed too.
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(path) + "*")) File.Delete(file);
        }
    }

    [Theory]
    [InlineData("Data Source=:memory:;Colour=red")]
    [InlineData("Data Source=:memory:;Cache Size=0")]
    [InlineData("Data Source=:memory:;Mmap Size=4096")]
    [InlineData("Data Source=:memory:;Mode=3")]
    [InlineData("Data Source=:memory:;Foreign Keys=maybe")]
    [InlineData("Data Source=:memory:;Default Timeout=-1")]
    public void BadKeyOrValueIsRefused(string text)
    {
        // ThrowsAny also accepts derived types such as ArgumentOutOfRangeException.
        Assert.ThrowsAny<ArgumentException>(() => new TalleLinConnection(text));
    }
}
