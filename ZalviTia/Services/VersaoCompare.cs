namespace ZalviTia.Services;

public static class VersaoCompare
{
    /// <summary>
    /// Compara duas versões semânticas. &gt;0 se a é maior, 0 se iguais, &lt;0 se a é menor.
    /// Compara parte a parte numericamente (sem depender do tipo Version, que exige
    /// major.minor e quebraria com versões como "1").
    /// </summary>
    public static int Comparar(string a, string b)
    {
        var pa = Parse(a);
        var pb = Parse(b);
        // The shorter version counts as padded with zeros. So "1.2" equals "1.2.0", and "1" sorts
        // below "1.0.1".
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    private static int[] Parse(string v)
    {
        var partes = (v ?? "").Split('.');
        var nums = new int[partes.Length];
        for (var i = 0; i < partes.Length; i++)
            int.TryParse(partes[i], out nums[i]);
        return nums;
    }
}
