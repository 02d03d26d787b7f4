// Stand-in for Talrenia.Common.EFCore: an interface-typed set over an EF Core DbSet of the concrete
// entity, and the context members this library calls.
using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Talrenia.Common.EFCore
{
    public interface IDbContext
    {
        DatabaseFacade Database { get; }

        /// <summary>Name of the user on whose behalf changes are saved.</summary>
        string? UserName { get; }

        int SaveChanges();

        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A set typed by the model interface T; queries run through EF Core on the entity class that
    /// implements T, so EF Core's LINQ extensions (Include, AsNoTracking, ToListAsync...) apply.
    /// It is not itself IAsyncEnumerable, which on .NET 10 would make Where and the other
    /// operators ambiguous; call GetSet() or an operator first for async enumeration.
    /// </summary>
    public abstract class GenericDbSet<T> : IQueryable<T> where T : class
    {
        protected abstract IQueryable<T> Query { get; }

        public Type ElementType => typeof(T);

        public Expression Expression => Query.Expression;

        public IQueryProvider Provider => Query.Provider;

        public IEnumerator<T> GetEnumerator() => Query.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The set itself as a query.</summary>
        public IQueryable<T> GetSet() => Query;

        /// <summary>A new, untracked entity of the set's concrete type.</summary>
        public abstract T New();

        public abstract void Add(T entity);

        public abstract ValueTask AddAsync(T entity, CancellationToken cancellationToken = default);

        public abstract void Remove(T entity);

        public abstract void RemoveRange(IEnumerable<T> entities);

        public abstract T? Find(params object?[]? keyValues);

        public abstract ValueTask<T?> FindAsync(params object?[]? keyValues);

        /// <summary>The entities the context tracks, not deleted ones.</summary>
        public abstract IEnumerable<T> Local { get; }
    }

    public class GenericDbSet<T, TEntity> : GenericDbSet<T>
        where T : class
        where TEntity : class, T, new()
    {
        private readonly DbSet<TEntity> _set;

        public GenericDbSet(DbSet<TEntity> set) => _set = set;

        protected override IQueryable<T> Query => _set;

        public override T New() => new TEntity();

        public override void Add(T entity) => _set.Add((TEntity)entity);

        public override async ValueTask AddAsync(T entity, CancellationToken cancellationToken = default)
            => await _set.AddAsync((TEntity)entity, cancellationToken);

        public override void Remove(T entity) => _set.Remove((TEntity)entity);

        public override void RemoveRange(IEnumerable<T> entities) => _set.RemoveRange(entities.Cast<TEntity>().ToList());

        public override T? Find(params object?[]? keyValues) => _set.Find(keyValues);

        public override async ValueTask<T?> FindAsync(params object?[]? keyValues) => await _set.FindAsync(keyValues);

        public override IEnumerable<T> Local => _set.Local;
    }
}
