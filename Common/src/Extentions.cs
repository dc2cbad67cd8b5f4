using System;

public static class Extentions
{
    public delegate void DelShowException(string Message, Exception Ex);
    public static event DelShowException ShowExceptionCallBack;

    /// <summary>
    /// The text before the first match, compared without case; the whole text when there is none.
    /// </summary>
    public static string ChopOffAfter(this string Value, string After)
    {
        return TimeSchedules.ChopOffAfter(Value, After);
    }

    /// <summary>
    /// The text after the first match, compared without case; the whole text when there is none.
    /// </summary>
    public static string ChopOffBefore(this string Value, string Before)
    {
        int i = Value.ToUpper().IndexOf(Before.ToUpper());
        if (i > -1) return Value.Substring(i + Before.Length);
        return Value;
    }
}
