/*
 * Runs caller code with several EF Core contexts, one process-wide call at a time under a static
 * lock. Each context is created on first request and immediately begins its own database
 * transaction. If the function returns, Commit saves every cached context. If all saves succeed,
 * it commits each transaction; otherwise it rolls back and rethrows the collected error. If the
 * function throws, Commit is skipped and Dispose closes the contexts with their transactions still
 * open.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace DBHelper
{
    public class DB2 : IDisposable
    {
        /// <summary>
        /// 设置默认数据库
        /// </summary>
        public static void SetDefaultDbContextType(Type dbContextType)
        {
            DefaultDbContextType = dbContextType;
        }
        public static void SetDefaultDbContextType<T>()
        {
            SetDefaultDbContextType(typeof(T));
        }
        /// <summary>
        /// Shared by all DB2 calls, so at most one Do body runs at a time across threads.
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// 默认数据库类型
        /// </summary>
        public static Type DefaultDbContextType { get; private set; }

        /// <summary>
        /// 带事务
        /// </summary>
        public static T Do<T>(Func<DB2, T> func)
        {
            // C# lock is reentrant, so a nested Do on the same thread does not deadlock.
            lock (lockObj)//Context不支持并发
            {
                using (var db = new DB2())
                {
                    try
                    {
                        var rt = func(db);//子数据库执行事物，如果执行不成功，抛出异常；
                        // Commit runs only on the success path; an exception from func skips it.
                        db.Commit();
                        return rt;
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
            }
        }

        /// <summary>
        /// 带事务
        /// </summary>
        public static void Do(Action<DB2> act)
        {
            Do<int>(db =>
            {
                act(db); return 1;
            });
        }


        /// <summary>
        /// 获取默认数据库上下文
        /// </summary>
        public DbContext Default
        {
            get
            {
                if (DefaultDbContextType == null) throw new Exception("请先设置默认数据库,调用静态方法SetDefaultDbContextType()");
                return Context(DefaultDbContextType);
            }
        }
        /// <summary>
        /// 获取数据库上下文
        /// </summary>
        public T Context<T>() where T : DbContext
        {
            // The cast cannot fail for a T that is DbContext, because the cache is keyed by the
            // requested type.
            return (T)Context(typeof(T));
        }
        /// <summary>
        /// 获取数据库上下文
        /// </summary>
        public DbContext Context(Type type)
        {
            if (Contexts.ContainsKey(type))
            {
                return Contexts[type];
            }
            var result = Activator.CreateInstance(type) as DbContext;
            // Only contexts obtained through this method get a transaction, which Commit later
            // expects to find in CurrentTransaction.
            result.Database.BeginTransaction();
            Contexts.Add(type, result);
            return result;
        }
        Dictionary<Type, DbContext> Contexts = new Dictionary<Type, DbContext>();

        void Commit()
        {
            // The error is held rather than thrown at once, so the transaction loop below still
            // runs.
            Exception exception = null;
            try
            {
                foreach (var db in Contexts.Values)
                {
                    db.SaveChanges();
                }
            }
            catch (EntityValidationException e)
            {
                var errorsCount = e.EntityValidationErrors.Count();
                var first = e.EntityValidationErrors.First();
                var msg = "有" + errorsCount + "条数据验证失败，首条错误信息:\n" + string.Join("\n", first.MemberNames) + "\n" + first.ErrorMessage;
                System.Console.WriteLine(msg);
                exception = new Exception(msg);
            }
            catch (Exception e)
            {
                // Any other failure is reduced to its innermost exception.
                exception = e.GetBaseException();
            }
            foreach (var db in Contexts.Values)
            {
                try
                {
                    // The commit is decided once for all contexts, from whether every save
                    // succeeded.
                    if (exception == null)
                        db.Database.CurrentTransaction.Commit();
                    else
                    {
                        db.Database.CurrentTransaction.Rollback();
                        // The throw ends the loop after the first context. That context is rolled
                        // back and disposed; the rest are left to Dispose.
                        throw exception;//异常已经被封装包裹
                    }
                }
                finally
                {
                    // Runs on both paths, so each context handled here is disposed right after its
                    // commit or rollback.
                    db.Dispose();
                }
            }
        }

        public void Dispose()
        {
            // The dictionary is nulled afterwards, so the instance cannot be reused.
            foreach (var t in Contexts.Values) t.Dispose(); Contexts.Clear(); Contexts = null;
        }
    }
}
