// Stand-in for nopCommerce: Nop.Data on one SQLite database through linq2db, with FluentMigrator migrations.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using LinqToDB;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Events;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using Nop.Data.Migrations;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataProvider _dataProvider;
        private readonly IEventPublisher _eventPublisher;

        public EntityRepository(NopDataProvider dataProvider, IEventPublisher eventPublisher)
        {
            _dataProvider = dataProvider;
            _eventPublisher = eventPublisher;
        }

        public IQueryable<TEntity> Table => _dataProvider.CreateDataContext().GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id)
        {
            return id > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id) : null;
        }

        public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
        {
            return await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync();
        }

        /// <summary>
        /// Unlike nopCommerce's repository, this stub has no ArgumentNullException check for a null
        /// entity.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            using (var context = _dataProvider.CreateDataContext())
                entity.Id = await context.InsertWithInt32IdentityAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            using (var context = _dataProvider.CreateDataContext())
                await context.UpdateAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        /// <summary>
        /// This stub always deletes the row, whereas nopCommerce's repository sets Deleted and
        /// updates entities that implement ISoftDeletedEntity.
        /// </summary>
        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            using (var context = _dataProvider.CreateDataContext())
                await context.DeleteAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }

        public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await DeleteAsync(entity, publishEvent);
        }
    }

    /// <summary>
    /// The SQLite database: linq2db contexts over the host's mapping, and the host's tables.
    /// </summary>
    public class NopDataProvider
    {
        private readonly DataOptions _options;

        public NopDataProvider(string connectionString)
        {
            ConnectionString = connectionString;
            var mappingSchema = new MappingSchema();
            mappingSchema.AddMetadataReader(new NopMetadataReader());
            _options = new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft).UseMappingSchema(mappingSchema);
        }

        public string ConnectionString { get; }

        public DataContext CreateDataContext() => new(_options);

        public void CreateTables(IEnumerable<Type> entityTypes)
        {
            using var context = CreateDataContext();
            var createTable = typeof(DataExtensions).GetMethods()
                .Single(m => m.Name == nameof(DataExtensions.CreateTable) && m.GetParameters().Length == 9);
            foreach (var type in entityTypes)
                createTable.MakeGenericMethod(type).Invoke(null,
                    new object[] { context, null, null, null, null, null, LinqToDB.SqlQuery.DefaultNullable.None, null, TableOptions.CheckExistence });
        }
    }

    public static class AsyncIQueryableExtensions
    {
        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
        {
            return predicate == null ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source) : LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);
        }

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
        {
            return predicate == null ? LinqToDB.Async.AsyncExtensions.AnyAsync(source) : LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate);
        }

        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
        {
            return LinqToDB.Async.AsyncExtensions.ToListAsync(source);
        }

        /// <summary>
        /// Unlike nopCommerce's ToPagedListAsync, the page size is not raised to at least 1 before
        /// querying, so a size of 0 returns an empty page.
        /// </summary>
        public static async Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize)
        {
            var count = await LinqToDB.Async.AsyncExtensions.CountAsync(source);
            var items = await LinqToDB.Async.AsyncExtensions.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize));
            return new PagedList<TSource>(items, pageIndex, pageSize, count);
        }
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>
    /// Table and column rules shared by linq2db's mapping and the migrations.
    /// </summary>
    public static class NopMappingHelper
    {
        public static Dictionary<Type, string> TableNames { get; } = new();
        public static List<Assembly> Assemblies { get; } = new();

        public static string GetTableName(Type type) => TableNames.TryGetValue(type, out var name) ? name : type.Name;

        public static bool IsColumn(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return property.CanRead && property.CanWrite && (type == typeof(int) || type == typeof(bool)
                || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal));
        }

        public static IEntityBuilder FindEntityBuilder(Type entityType)
        {
            var builderType = Assemblies.SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<>).MakeGenericType(entityType).IsAssignableFrom(t));
            return builderType == null ? null : (IEntityBuilder)Activator.CreateInstance(builderType);
        }
    }

    public class NopMetadataReader : IMetadataReader
    {
        public MappingAttribute[] GetAttributes(Type type)
        {
            return typeof(BaseEntity).IsAssignableFrom(type) ? new MappingAttribute[] { new TableAttribute(NopMappingHelper.GetTableName(type)) } : Array.Empty<MappingAttribute>();
        }

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                return Array.Empty<MappingAttribute>();
            if (property.Name == nameof(BaseEntity.Id))
                return new MappingAttribute[] { new ColumnAttribute { IsPrimaryKey = true, IsIdentity = true } };
            return new MappingAttribute[] { NopMappingHelper.IsColumn(property) ? new ColumnAttribute(property.Name) : new NotColumnAttribute() };
        }

        public MemberInfo[] GetDynamicColumns(Type type) => Array.Empty<MemberInfo>();

        public string GetObjectID() => nameof(NopMetadataReader);
    }
}

namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table: an identity key Id, the entity builder's columns, then a column for every other plain property
        /// </summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NopMappingHelper.GetTableName(typeof(TEntity)));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            NopMappingHelper.FindEntityBuilder(typeof(TEntity))?.MapEntity(table);

            foreach (var property in typeof(TEntity).GetProperties().Where(NopMappingHelper.IsColumn))
            {
                if (table.Expression.Columns.Any(column => column.Name == property.Name))
                    continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var options = type == typeof(int) ? column.AsInt32() : type == typeof(bool) ? column.AsBoolean()
                    : type == typeof(DateTime) ? column.AsDateTime2() : type == typeof(decimal) ? column.AsDecimal(18, 4) : column.AsString(int.MaxValue);
                if (type == typeof(string) || type != property.PropertyType)
                    options.Nullable();
                else
                    options.NotNullable();
            }
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        Installation = 1,
        Update = 2
    }

    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    public interface IMigrationManager
    {
        void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType);
        void ApplyDownMigrations(Assembly assembly);
    }

    /// <summary>
    /// Runs an assembly's migrations through FluentMigrator's runner; applied versions are kept in its VersionInfo table.
    /// </summary>
    public class MigrationManager : IMigrationManager
    {
        private readonly NopDataProvider _dataProvider;

        public MigrationManager(NopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        private ServiceProvider CreateRunnerServices(Assembly assembly)
        {
            return new ServiceCollection()
                .AddFluentMigratorCore()
                .AddSingleton<IMigrationManager>(this)
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(_dataProvider.ConnectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);
        }

        private static IEnumerable<IMigrationInfo> GetMigrations(IServiceProvider services, MigrationProcessType? migrationProcessType)
        {
            return services.GetRequiredService<IMigrationInformationLoader>().LoadMigrations().Values
                .Where(info => migrationProcessType == null
                    || info.Migration.GetType().GetCustomAttribute<NopMigrationAttribute>()?.TargetMigrationProcess == migrationProcessType);
        }

        public void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType)
        {
            using var services = CreateRunnerServices(assembly);
            var runner = (MigrationRunner)services.GetRequiredService<IMigrationRunner>();
            foreach (var migration in GetMigrations(services, migrationProcessType).ToList())
                runner.ApplyMigrationUp(migration, true);
        }

        public void ApplyDownMigrations(Assembly assembly)
        {
            using var services = CreateRunnerServices(assembly);
            var runner = (MigrationRunner)services.GetRequiredService<IMigrationRunner>();
            foreach (var migration in GetMigrations(services, null).Reverse().ToList())
                runner.ApplyMigrationDown(migration, true);
        }
    }
}
