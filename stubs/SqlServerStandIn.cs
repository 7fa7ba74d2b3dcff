// Stand-in for SQL Server: Microsoft.EntityFrameworkCore.SqlServer can't run here, so UseSqlServer hands on
// to MariaDB (started in MSSQL mode by start-db.sh) through Pomelo.EntityFrameworkCore.MySql.
namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerStandInExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            return optionsBuilder.UseMySql(connectionString, new MariaDbServerVersion(new Version(10, 11)));
        }
    }
}
