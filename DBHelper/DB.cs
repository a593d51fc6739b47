/*
 * Runs caller code against Entity Framework Core contexts inside transactions, in two styles. DB
 * runs a function inside a new ambient TransactionScope (ReadCommitted, one-minute timeout). It
 * hands the function a DB instance that creates contexts on demand, caches one per type, and
 * disposes them all when the call ends. The generic DB classes create one to three contexts of the
 * given types and open a Serializable database transaction on each. They then run the function,
 * save every context and commit the transactions in order. A caught EntityValidationException
 * becomes a plain Exception whose message gives the failure count and the first failure.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Transactions;

namespace DBHelper
{
    public class DB : IDisposable
    {
        /// <summary>
        /// 默认数据库类型
        /// </summary>
        public static Type DefaultDbContextType { get; private set; }

        /// <summary>
        /// 带事务
        /// </summary>
        public static T Do<T>(Func<DB, T> func)
        {
            // DB.Do never calls SaveChanges, so func must save its own changes before returning
            // for them to be part of the completed scope.
            var options = new TransactionOptions();
            //数据读取 当前事务可以访问的数据必须是已经提交的数据, 当回滚事务后,中断查询任务
            options.IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted;
            // Hours, minutes, seconds: a one-minute limit for the whole scope.
            options.Timeout = new TimeSpan(0, 1, 00);
            // RequiresNew always starts a fresh transaction, even when the caller is already
            // inside an ambient one.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options))
            {
                // db is disposed before the scope, so every cached context is closed before the
                // transaction is resolved.
                using (var db = new DB())
                {
                    try
                    {
                        var rt = func(db);//子数据库执行事物，如果执行不成功，抛出异常；
                        // Reached only if func returns normally; when func throws, the scope is
                        // disposed without Complete and the transaction rolls back.
                        scope.Complete();
                        return rt;
                    }
                    catch (EntityValidationException e)
                    {
                        var errorsCount = e.EntityValidationErrors.Count();
                        var first = e.EntityValidationErrors.First();
                        // For 3 failures whose first names members Name and Age, the message is
                        // the count line, then "Name", "Age" and the error message on separate
                        // lines. The list must hold at least one result, since First is called.
                        var msg = "有" + errorsCount + "条数据验证失败，首条错误信息:\n" + string.Join("\n", first.MemberNames) + "\n" + first.ErrorMessage;
                        System.Console.WriteLine(msg);
                        // Only the message is carried over; the validation exception is not
                        // attached as an inner exception.
                        throw new Exception(msg);
                    }
                }
            }
        }

        /// <summary>
        /// 带事务
        /// </summary>
        public static void Do(Action<DB> act)
        {
            // The 1 is a throwaway result that lets the action reuse the transactional overload.
            Do(a => { act(a); return 1; });
        }


        /// <summary>
        /// 设置默认数据库
        /// </summary>
        public static void SetDefaultDbContextType(Type dbContextType)
        {
            // Static, so one default is shared by every DB instance and thread in the process.
            DefaultDbContextType = dbContextType;
        }
        public static void SetDefaultDbContextType<T>()
        {
            SetDefaultDbContextType(typeof(T));
        }


        /// <summary>
        /// 获取默认数据库上下文
        /// </summary>
        public DbContext Default
        {
            get
            {
                // Default cannot be used until SetDefaultDbContextType has been called.
                if (DefaultDbContextType == null) throw new Exception("请先设置默认数据库,调用静态方法SetDefaultDbContextType()");
                return Context(DefaultDbContextType);
            }
        }
        /// <summary>
        /// 获取数据库上下文
        /// </summary>
        public DbContext Context(Type type)
        {
            // Matches the exact runtime type, so a cached context of a subclass is not returned
            // when its base type is requested.
            var context = Contexts.Where(v => v.GetType() == type).FirstOrDefault();
            if (context == null)
            {
                // Activator needs a public parameterless constructor on the type.
                context = Activator.CreateInstance(type) as DbContext;
                Contexts.Add(context);
            }
            return context;
        }
        /// <summary>
        /// 获取数据库上下文
        /// </summary>
        public DbContext Context<TDbContext>()
        {
            return Context(typeof(TDbContext));
        }
        /// <summary>
        /// Cache owned by this DB instance: one context per exact type, released in Dispose.
        /// </summary>
        List<DbContext> Contexts = new List<DbContext>();



        public void Dispose()
        {
            foreach (var t in Contexts)
            {
                t.Dispose();
            }
            Contexts.Clear();
            // After disposal the list is null, so the instance must not be used again.
            Contexts = null;
        }
    }
    public class DB<TContext> where TContext : DbContext
    {
        public static IEnumerable<Type> EntityTypes
        {
            get
            {
                // Matches by type name only. A property declared as DbSet<User> has the name
                // DbSet`1, and User is then taken from its generic argument.
                var dSet = typeof(TContext).GetProperties().Where(v => v.PropertyType.Name == "DbSet`1").ToArray();
                return dSet.Select(v => v.PropertyType.GenericTypeArguments[0]).ToArray();
            }
        }
        /// <summary>
        /// 事务操作数据库
        /// </summary>
        public static T Do<T>(Func<TContext, T> func)
        {
            // using var disposes the context when the method exits, including by exception.
            using var ctx = Activator.CreateInstance<TContext>();
            // Opened before func runs, so func's queries and the later SaveChanges all run in this
            // transaction.
            var trans = ctx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                try
                {
                    // Order matters: func, then SaveChanges, then Commit. A failing save skips the
                    // commit.
                    var rt = func(ctx);
                    ctx.SaveChanges();
                    trans.Commit();
                    return rt;
                }
                catch (Exception e)
                {
                    // Disposing rolls back a transaction that is still open and leaves one that
                    // has completed alone, so the real failure is the one thrown.
                    trans.Dispose();
                    // GetBaseException returns the innermost exception. When that is an
                    // EntityValidationException, the outer catch below rewraps it.
                    throw e.GetBaseException();//返回真正的异常信息
                }
            }
            catch (EntityValidationException e)
            {
                var errorsCount = e.EntityValidationErrors.Count();
                var first = e.EntityValidationErrors.First();
                // Same message format as DB.Do: count, first member names, first error message.
                var msg = "有" + errorsCount + "条数据验证失败，首条错误信息:\n" + string.Join("\n", first.MemberNames) + "\n" + first.ErrorMessage;
                System.Console.WriteLine(msg);
                throw new Exception(msg);
            }
        }
        public static void Do(Action<TContext> act)
        {
            Do(ctx =>
            {
                act(ctx);
                return 1;
            });
        }
    }
    /// <summary>
    /// The contexts get separate database transactions, not one shared transaction.
    /// </summary>
    public class DB<TContext1, TContext2> where TContext1 : DbContext where TContext2 : DbContext
    {
        /// <summary>
        /// 事务操作数据库
        /// </summary>
        public static T Do<T>(Func<TContext1, TContext2, T> func)
        {
            using var ctx = Activator.CreateInstance<TContext1>();
            using var ctx2 = Activator.CreateInstance<TContext2>();
            // Both transactions are opened before func runs, in declaration order.
            var trans = ctx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            var trans2 = ctx2.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                try
                {
                    var rt = func(ctx, ctx2);
                    // Both contexts are saved before either commit, so a failed save in either
                    // leaves both transactions uncommitted.
                    ctx.SaveChanges();
                    ctx2.SaveChanges();
                    // Commits run one after the other. If the second commit throws, the first is
                    // already final.
                    trans.Commit(); trans2.Commit();
                    return rt;
                }
                catch (Exception e)
                {
                    // Rolls back, in the order they were opened, the transactions not yet
                    // committed; one that already committed stays committed.
                    trans.Dispose(); trans2.Dispose();
                    throw e.GetBaseException();//返回真正的异常信息
                }
            }
            catch (EntityValidationException e)
            {
                var errorsCount = e.EntityValidationErrors.Count();
                var first = e.EntityValidationErrors.First();
                var msg = "有" + errorsCount + "条数据验证失败，首条错误信息:\n" + string.Join("\n", first.MemberNames) + "\n" + first.ErrorMessage;
                System.Console.WriteLine(msg);
                throw new Exception(msg);
            }
        }
        public static void Do(Action<TContext1, TContext2> act)
        {
            Do((ctx, ctx2) =>
            {
                act(ctx, ctx2);
                return 1;
            });
        }
    }
    public class DB<TContext1, TContext2, TContext3> where TContext1 : DbContext where TContext2 : DbContext where TContext3 : DbContext
    {
        /// <summary>
        /// 事务操作数据库
        /// </summary>
        public static T Do<T>(Func<TContext1, TContext2, TContext3, T> func)
        {
            // All three contexts are disposed on exit, in reverse order of creation.
            using var ctx = Activator.CreateInstance<TContext1>();
            using var ctx2 = Activator.CreateInstance<TContext2>();
            using var ctx3 = Activator.CreateInstance<TContext3>();
            var trans = ctx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            var trans2 = ctx2.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            var trans3 = ctx3.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                try
                {
                    var rt = func(ctx, ctx2, ctx3);
                    ctx.SaveChanges();
                    ctx2.SaveChanges();
                    ctx3.SaveChanges();
                    // As with two contexts, the commits run in sequence, and a later failure does
                    // not undo an earlier commit.
                    trans.Commit(); trans2.Commit(); trans3.Commit();
                    return rt;
                }
                catch (Exception e)
                {
                    // Disposing rolls back whichever transactions are still open; the failure is
                    // then rethrown below.
                    trans.Dispose(); trans2.Dispose(); trans3.Dispose();
                    throw e.GetBaseException();//返回真正的异常信息
                }
            }
            catch (EntityValidationException e)
            {
                var errorsCount = e.EntityValidationErrors.Count();
                var first = e.EntityValidationErrors.First();
                var msg = "有" + errorsCount + "条数据验证失败，首条错误信息:\n" + string.Join("\n", first.MemberNames) + "\n" + first.ErrorMessage;
                System.Console.WriteLine(msg);
                throw new Exception(msg);
            }
        }
        public static void Do(Action<TContext1, TContext2, TContext3> act)
        {
            // The 1 is a discarded result so the action can reuse the function overload.
            Do((ctx, ctx2, ctx3) =>
            {
                act(ctx, ctx2, ctx3);
                return 1;
            });
        }
    }
}
