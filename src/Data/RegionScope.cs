namespace IxmeRix.Data
{
    /// <summary>
    /// Region of a manifest entry, named after a culture and valued with its LCID.
    /// </summary>
    public enum RegionScope
    {
        ar_SA = 1025,
        zh_TW = 1028,
        de_DE = 1031,
        en_US = 1033,
        fr_FR = 1036,
        it_IT = 1040,
        ja_JP = 1041,
        ko_KR = 1042,
        pt_BR = 1046,
        ru_RU = 1049,
        id_ID = 1057,
        hi_IN = 1081,
        zh_CN = 2052,
        en_GB = 2057,
        es_ES = 3082
    }
}
