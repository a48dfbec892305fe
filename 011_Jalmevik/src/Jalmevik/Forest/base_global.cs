namespace Jalmevik.Forest
{
    /// <summary>
    /// base_function helpers in extension form (ls_sql.gf_add_where(ls_where)).
    /// </summary>
    public static class base_global
    {
        public static string gf_add_where(this string as_sql, string as_where)
        {
            return base_function.gf_add_where(as_sql, as_where);
        }
    }
}
