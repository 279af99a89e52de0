/*
 * Returns the name (Item1) of the first pair whose value (Item2) is null or empty, or an empty
 * string when every value is set. For example, ("user","x"),("pwd","") gives "pwd".
 */
using System;

namespace GartaLin;

internal static class Utils
{
    public static string ValidateStringParams(params Tuple<string, string>[] parameters)
    {
        var error = string.Empty;
        foreach (var parameter in parameters)
            if (string.IsNullOrEmpty(parameter.Item2))
            {
                error = parameter.Item1;
                break;
            }

        return error;
    }
}
