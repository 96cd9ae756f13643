/*
 * Converts PascalCase or camelCase property names to lower snake case for System.Text.Json, so
 * RefreshUserInfoAsync can match the API's field names. Each uppercase letter after the first
 * character gets an underscore in front and is lower-cased: UserId becomes user_id, and a run of
 * capitals such as VIPLevel becomes v_i_p_level.
 */
using System.Text;
using System.Text.Json;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 蛇形命名策略，用于匹配API的下划线命名
    /// </summary>
    public class SnakeCaseNamingPolicy : JsonNamingPolicy
    {
        public override string ConvertName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            var result = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (char.IsUpper(c))
                {
                    if (i > 0)
                        result.Append('_');
                    result.Append(char.ToLower(c));
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }
    }
}
