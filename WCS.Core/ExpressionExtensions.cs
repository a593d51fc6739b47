/*
 * Turns lambda expressions into readable text for logging. LambdaToString walks the tree,
 * evaluates captured variables to their current values and prints each parameter with its type.
 * ExpToString calls it, falls back to the plain expression text if anything throws, and then
 * strips the type argument from each Convert(...) in the text. When evaluates a predicate and
 * writes its text and outcome to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace WCS.Core
{
    public static class ExpressionExtensions
    {
        public static string ExpToString(this LambdaExpression source)
        {
            string str = "";
            try
            {

                str = LambdaToString(source);
            }
            catch
            {
                str = source.ToString();
            }
            // Expression text renders casts as Convert(operand, TypeName). Splitting on "Convert("
            // and deleting, in each later piece, everything from the first comma through the next
            // ')' drops both the type and the matching close paren. For example, "Convert(x.A,
            // Int32) == 5" becomes "x.A == 5". Replace removes every copy of that substring within
            // the piece.
            var pieces = str.Split("Convert(", StringSplitOptions.None);
            // The first piece comes before any Convert and is kept whole.
            pieces = pieces.Select((v, i) =>
            {
                if (i > 0 && v.Contains(','))
                {
                    int index = v.IndexOf(',');
                    // A piece whose comma has no ')' after it is kept whole.
                    var index2 = v.IndexOf(')', index);
                    if (index2 < 0) return v;
                    var removeStr = v.Substring(index, index2 - index + 1);
                    return v.Replace(removeStr, "");
                }
                return v;
            }).ToArray();
            return string.Join("", pieces);
        }
        // 辅助方法：将Lambda表达式结果转换为字符串形式
        public static string LambdaToString(LambdaExpression expression)
        {
            // Captured variables print as value(...).name. WalkExpression maps each such text to
            // the value it holds now, and the loop below substitutes it, so a captured limit of 3
            // shows as 3. A captured null makes ToString throw, and ExpToString catches this by
            // falling back to the raw text.
            var replacements = new Dictionary<string, string>();
            WalkExpression(replacements, expression);

            string result = expression.ToString();

            // 替换参数名称和类型
            foreach (var param in expression.Parameters)
            {
                string paramName = param.Name;
                string paramType = param.Type.Name;
                // Rewrites "x =>" as "(TypeName x) =>" so the log shows the parameter type.
                result = result.Replace($"{paramName} =>", $"({paramType} {paramName}) =>");
            }

            // 替换常量表达式
            foreach (var entry in replacements)
            {
                result = result.Replace(entry.Key, entry.Value);
            }

            return result;
        }
        /// <summary>
        /// Only comparisons, AndAlso, OrElse, method-call arguments, nested lambdas and Convert are
        /// descended into. Captured values under any other node, such as arithmetic or Not, stay
        /// unreplaced.
        /// </summary>
        private static void WalkExpression(Dictionary<string, string> replacements, Expression expression)
        {
            switch (expression.NodeType)
            {
                case ExpressionType.MemberAccess:
                    string expStr = expression.ToString();
                    if (expStr.Contains("value("))
                    {
                        // The whole member chain is compiled as a parameterless lambda and run, so
                        // the value is read at the moment of formatting. The same text seen twice
                        // is evaluated each time but stored only once.
                        var value = Expression.Lambda(expression).Compile().DynamicInvoke().ToString();
                        if (!replacements.ContainsKey(expStr))
                        {
                            replacements.Add(expStr, value);
                        }
                    }
                    break;
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                    {
                        BinaryExpression be = expression as BinaryExpression;
                        WalkExpression(replacements, be.Left);
                        WalkExpression(replacements, be.Right);
                        break;
                    }
                case ExpressionType.Call:
                    {
                        MethodCallExpression mce = expression as MethodCallExpression;
                        foreach (var argument in mce.Arguments)
                        {
                            WalkExpression(replacements, argument);
                        }
                        break;
                    }
                case ExpressionType.Lambda:
                    {
                        LambdaExpression le = expression as LambdaExpression;
                        WalkExpression(replacements, le.Body);
                        break;
                    }
                case ExpressionType.Convert:
                    UnaryExpression ue = expression as UnaryExpression;
                    WalkExpression(replacements, ue.Operand);
                    break;


                case ExpressionType.Constant:
                case ExpressionType.ArrayLength:
                case ExpressionType.ArrayIndex:
                case ExpressionType.Coalesce:
                case ExpressionType.Conditional:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Divide:
                case ExpressionType.ExclusiveOr:
                case ExpressionType.Invoke:
                case ExpressionType.LeftShift:
                case ExpressionType.ListInit:
                default:
                    break;
            }
        }
        /// <summary>
        /// Logs the predicate's text followed by whether it held. On an exception, the base
        /// exception's message is appended and the exception is rethrown. The finally block prints
        /// the text and a separator line in both cases.
        /// </summary>
        private static bool When<T>(this T source, Expression<Func<T, bool>> exp) where T : class
        {
            var text = exp.ExpToString();
            try
            {
                var result = exp.Compile().Invoke(source);
                text += result ? " 成立" : " 不成立";
                return result;
            }
            catch (Exception ex)
            {
                text += ex.GetBaseException().Message;
                throw;
            }
            finally
            {
                Console.WriteLine(text);
                Console.WriteLine("------------------------------------");
            }
        }
    }
}
