/*
 * Reads a JSON settings file once into a dictionary and answers lookups by key or by query path.
 * The default instance reads "<app friendly name>.config.json" and uses an empty set when that
 * file is absent. The public constructor that takes a path throws FileNotFoundException instead.
 */
using g;

namespace Velvovio.Config;

public class JsonConfig
{
    public static JsonConfig Default { get; } = new JsonConfig();

    private readonly xdic _dic_cfg;

    public object this[string key]
    {
        get => _dic_cfg.ContainsKey(key) ? _dic_cfg[key] : null;
    }

    public JsonConfig() : this(AppDomain.CurrentDomain.FriendlyName + ".config.json", false)
    {
    }
    public JsonConfig(string filename) : this(filename, true)
    {
    }
    private JsonConfig(string filename, bool mustexist)
    {
        if (mustexist)
        {
            if (!File.Exists(filename)) throw new FileNotFoundException("配置文件不存在", filename);
        }
        else
        {
            if (!File.Exists(filename))
            {
                _dic_cfg = new xdic();
                return;
            }
        }

        string text = File.ReadAllText(filename);
        _dic_cfg = xjson.dictify(text);
    }
    /// <summary>
    /// Expects path to resolve to a list of xdic items and returns the first item that satisfies
    /// predicate, or null when none does.
    /// </summary>
    public xdic Find(string path, Func<xdic, bool> predicate)
    {
        List<object> ls = _dic_cfg.query(path) as List<object>;
        IEnumerable<xdic> ie = ls.Cast<xdic>();
        xdic cfg = ie.FirstOrDefault(predicate);
        return cfg;
    }
    public string GetString(string path) => _dic_cfg.query(path) as string;
}
