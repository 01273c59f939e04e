// Stands in for WMI (System.Management) on this machine (net10.0 build only). A class is the file
// <stand-in root>/wmi/<namespace, '\' written as '/'>/<Class>.json, a JSON array of instances
// (objects of property values, typed as Standin.Value says: {"type": "uint64", "value": 5} where
// the class declares a type other than the plain number's). A WQL SELECT is honoured: the class,
// the property list and the WHERE (=, <>, !=, <, >, <=, >=, LIKE, IS [NOT] NULL, AND, OR, NOT).
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using SysOptimizer.Stubs;

namespace System.Management;

public class ManagementException : SystemException
{
    public ManagementException() { }
    public ManagementException(string message) : base(message) { }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _scope;
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }
    public ManagementObjectSearcher(string scope, string queryString) { _scope = scope; _query = queryString; }

    public ManagementObjectCollection Get()
    {
        var q = Wql.Parse(_query);
        // "\\.\root\cimv2" and "root/cimv2" name the same namespace.
        var ns = Regex.Replace(_scope.Replace('/', '\\'), @"^\\\\[^\\]+\\", "");
        var dir = Standin.FindDir(Path.Combine(Standin.Root, "wmi"), ns.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            ?? throw new ManagementException("Invalid namespace ");
        var file = Standin.Find(dir, q.Class + ".json", directory: false)
            ?? throw new ManagementException("Invalid class ");
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var rows = new List<ManagementBaseObject>();
        foreach (var inst in doc.RootElement.EnumerateArray())
        {
            var props = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var p in inst.EnumerateObject()) { props[p.Name] = Standin.Value(p.Value); order.Add(p.Name); }
            if (q.Where is not null && !q.Where(props)) continue;
            var names = q.Properties ?? order;
            rows.Add(new ManagementObject(names.Select(n => (n, props.GetValueOrDefault(n))).ToList()));
        }
        return new ManagementObjectCollection(rows);
    }

    public void Dispose() { GC.SuppressFinalize(this); }
}

public class ManagementObjectCollection : ICollection, IDisposable
{
    private readonly List<ManagementBaseObject> _rows;
    internal ManagementObjectCollection(List<ManagementBaseObject> rows) => _rows = rows;
    public int Count => _rows.Count;
    public bool IsSynchronized => false;
    public object SyncRoot => this;
    public void CopyTo(Array array, int index) => ((ICollection)_rows).CopyTo(array, index);
    public IEnumerator GetEnumerator() => _rows.GetEnumerator();
    public void Dispose() { GC.SuppressFinalize(this); }
}

public class ManagementBaseObject : IDisposable
{
    private readonly List<(string Name, object? Value)> _props;
    internal ManagementBaseObject(List<(string Name, object? Value)> props) => _props = props;

    /// <summary>A property the result does not carry is "Not found", as WMI says.</summary>
    public object? this[string propertyName] => GetPropertyValue(propertyName);

    public object? GetPropertyValue(string propertyName) => _props[IndexOf(propertyName)].Value;

    private int IndexOf(string name)
    {
        int i = _props.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : throw new ManagementException("Not found ");
    }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(List<(string Name, object? Value)> props) : base(props) { }
}

/// <summary>The WQL SELECT subset: SELECT props|* FROM Class [WHERE condition].</summary>
internal sealed class Wql
{
    public string Class = "";
    public List<string>? Properties;
    public Func<Dictionary<string, object?>, bool>? Where;

    private readonly List<string> _t;
    private int _i;

    private Wql(List<string> tokens) => _t = tokens;

    /// <summary>
    /// Only SELECT is parsed; WQL statements such as ASSOCIATORS OF and REFERENCES OF, which WMI
    /// accepts, throw Invalid query here.
    /// </summary>
    public static Wql Parse(string query)
    {
        var tokens = Regex.Matches(query, @"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|<>|!=|<=|>=|[=<>(),*]|[^\s=<>(),*!'""]+)")
            .Select(m => m.Groups[1].Value).ToList();
        var q = new Wql(tokens);
        q.Expect("SELECT");
        if (q.Peek() == "*") { q._i++; }
        else
        {
            q.Properties = new List<string> { q.Next() };
            while (q.Peek() == ",") { q._i++; q.Properties.Add(q.Next()); }
        }
        q.Expect("FROM");
        q.Class = q.Next();
        if (q.PeekIs("WHERE")) { q._i++; q.Where = q.Or(); }
        if (q._i != tokens.Count) throw Invalid();
        return q;
    }

    private static ManagementException Invalid() => new("Invalid query ");
    private string? Peek() => _i < _t.Count ? _t[_i] : null;
    private bool PeekIs(string word) => string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase);
    private string Next() => _i < _t.Count ? _t[_i++] : throw Invalid();
    private void Expect(string word) { if (!PeekIs(word)) throw Invalid(); _i++; }

    private Func<Dictionary<string, object?>, bool> Or()
    {
        var left = And();
        while (PeekIs("OR")) { _i++; var l = left; var r = And(); left = p => l(p) || r(p); }
        return left;
    }

    private Func<Dictionary<string, object?>, bool> And()
    {
        var left = Not();
        while (PeekIs("AND")) { _i++; var l = left; var r = Not(); left = p => l(p) && r(p); }
        return left;
    }

    private Func<Dictionary<string, object?>, bool> Not()
    {
        if (PeekIs("NOT")) { _i++; var inner = Not(); return p => !inner(p); }
        if (Peek() == "(")
        {
            _i++;
            var inner = Or();
            if (Next() != ")") throw Invalid();
            return inner;
        }
        var prop = Next();
        if (PeekIs("IS"))
        {
            _i++;
            bool negate = PeekIs("NOT");
            if (negate) _i++;
            Expect("NULL");
            return p => (p.GetValueOrDefault(prop) is null) != negate;
        }
        var op = Next().ToUpperInvariant();
        var literal = Literal(Next());
        if (op == "LIKE")
        {
            var re = new Regex("^" + Regex.Replace(literal as string ?? "", @"\[[^\]]*\]|%|_|[^\[%_]+", m =>
                m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value.StartsWith('[') ? m.Value : Regex.Escape(m.Value)) + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return p => p.GetValueOrDefault(prop) is { } v && re.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
        }
        return p =>
        {
            var v = p.GetValueOrDefault(prop);
            if (v is null || literal is null) return false;
            int c = Compare(v, literal);
            return op switch
            {
                "=" => c == 0, "<>" or "!=" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, ">=" => c >= 0,
                _ => throw Invalid(),
            };
        };
    }

    private static object? Literal(string tok)
    {
        if (tok.Length >= 2 && (tok[0] == '\'' || tok[0] == '"'))
            return Regex.Replace(tok[1..^1], @"\\(.)", "$1");
        if (tok.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
        if (tok.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
        if (tok.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
        if (decimal.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        throw Invalid();
    }

    /// <summary>Strings compare ignoring case, numbers and booleans by value.</summary>
    private static int Compare(object v, object literal)
    {
        if (literal is bool b) return v is bool vb ? vb.CompareTo(b) : 1;
        if (literal is decimal d)
            return decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var vd)
                ? vd.CompareTo(d) : 1;
        return string.Compare(Convert.ToString(v, CultureInfo.InvariantCulture), (string)literal, StringComparison.OrdinalIgnoreCase);
    }
}
