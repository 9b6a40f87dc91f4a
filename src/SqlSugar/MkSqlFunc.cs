/*
 * Provides marker methods for SqlSugar query expressions and registers SqlFuncExternal entries,
 * matched by UniqueMethodName, that turn each call into a MySQL SQL fragment. The static
 * constructor builds the list before any member is used. Called directly, the marker methods
 * throw. For other database types the translation throws instead.
 */
using System.Linq.Expressions;
using BelraNo;
using BelraNo.Authorization;
namespace SqlSugar
{
    public static class MkSqlFunc
    {
        internal static List<SqlFuncExternal> ExternalFuncs;
        /// <summary>
        /// Entries added here come after the two built-in ones.
        /// </summary>
        public static void RegistereExternalFunc(SqlFuncExternal func)
        {
            ExternalFuncs.Add(func);
        }
        public static string MkLang<T>(T str, int languageId)
        {
            throw new NotSupportedException("Can only be used in expressions");
        }
        public static bool AuthorizedUserDataExpr(long? userId)
        {
            throw new NotSupportedException("Can only be used in expressions");
        }

        static MkSqlFunc()
        {
            ExternalFuncs = new List<SqlFuncExternal>()
            {
                new SqlFuncExternal() // 多语言表达式
                {
                    UniqueMethodName = "MkLang",
                    MethodValue = (expInfo, dbType, expContext) =>
                      {
                          if (dbType == DbType.MySql)
                          {
                              // 字段
                              var keyName = expInfo.Args[0].MemberName.ToString();
                              var langId = expInfo.Args[1].MemberValue;
                              if ((int)langId == 0 || langId == null)
                              {
                                  return keyName;
                              }
                              // Drops the last character of the quoted column name, then appends
                              // the language id and a closing backtick. For example, `Title` with
                              // id 2 becomes IFNULL(`Title_2`,`Title`), which falls back to the
                              // base column when the localized one is NULL.
                              var langKey = keyName[0..^1] + $"_{expInfo.Args[1].MemberValue}`";
                              return $"IFNULL({langKey},{keyName})";
                          }
                          else
                          {
                              throw new Exception("未实现");
                          }

                      }
                },
                 new SqlFuncExternal() // 用户数据权限表达式
                {
                    UniqueMethodName = "AuthorizedUserDataExpr",
                    MethodValue = (expInfo, dbType, expContext) =>
                      {
                          if (dbType == DbType.MySql)
                          {
                              var _authServiceProvider=MkApp.GetService<IAuthenticationServiceProvider>();
                              // The value passed as userId is ignored; only the column it names is
                              // used. That column is compared with the current authenticated user
                              // id, or with an empty string literal when no service or id exists,
                              // e.g. `UserId` = 15.
                              var userId=_authServiceProvider?.GetAuthUserId()?.ToString()??"''";
                              return  expInfo.Args[0].MemberName?.ToString()+" = "+userId;
                          }
                          else
                          {
                              throw new Exception("未实现");
                          }

                      }
                },
           
            };
        }
    }
}
