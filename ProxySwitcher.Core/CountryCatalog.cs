/*
 * Holds a fixed list of countries, each with a two-letter code, a Russian name, an English name
 * and, for most rows, two numeric values, and turns free-form code input into a catalog entry or a
 * stored code. The table is built once by CreateData, sorted by Russian name with a culture-aware
 * comparer and exposed read-only through All. Find trims, upper-cases and bounds the raw input,
 * then scans All for an exact code match. NormalizeCode builds on Find: blank input becomes an
 * empty string, and any other input must resolve to a catalog entry or a user-facing error is
 * thrown.
 */
namespace ProxySwitcher.Core;

/// <summary>
/// Static and without mutable state: the only data is the read-only list in All, so every member
/// can be called from any thread once the type has been initialized.
/// </summary>
public static class CountryCatalog
{
    /// <summary>
    /// Built in the static initializer, so CreateData runs once per process and the runtime
    /// serializes that first run. The sort uses a ru-RU comparer rather than ordinal order because
    /// ordinal order follows UTF-16 code values: 'Ё' (U+0401) would land before 'А' (U+0410), and
    /// lowercase-led names such as "о-в Буве" or "о-ва Кука" would fall after every capitalized
    /// name. The culture comparer treats case as a secondary difference, so those names sort among
    /// the other "О" names. The false argument keeps the comparison case-sensitive, which only
    /// decides ties between names that differ by case. OrderBy is stable, so equal names would keep
    /// table order. Array.AsReadOnly wraps the one array that ToArray creates, and no other
    /// reference to that array exists, so callers cannot reorder or replace entries.
    /// </summary>
    public static IReadOnlyList<CountryInfo> All { get; } = Array.AsReadOnly(CreateData().OrderBy(country => country.RussianName, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), false)).ToArray());

    /// <summary>
    /// Returns the catalog entry whose Code equals the cleaned input, or null. Null is also the
    /// result for null input, input longer than 8 characters, input that is not exactly two
    /// characters after trimming, and a well-formed code that is not in the table. It never throws
    /// for bad input, so callers that need an error must raise it themselves, as NormalizeCode
    /// does.
    /// </summary>
    public static CountryInfo? Find(string? code)
    {
        // The length cap is checked on the raw string, before trimming. "  de  " (6 characters)
        // passes and later matches, but a valid code padded to 9 or more characters is rejected
        // here even though it would trim to two letters. The cap also keeps very long inputs from
        // being trimmed and upper-cased for nothing.
        if (code is null || code.Length > 8) return null;
        // Uses the invariant culture so casing does not depend on the current culture. Under a
        // Turkish culture, for example, "it".ToUpper() yields "İT" with a dotted capital I, which
        // would never equal the stored "IT". Example: " de " trims to "de" and upper-cases to
        // "DE".
        var normalized = code.Trim().ToUpperInvariant();
        // Only two-character results are looked up. "DEU" or "D E" (three characters after
        // trimming) return null without scanning. The lookup is a linear scan in Russian-name
        // order using ordinal string equality, so table codes must be exactly two uppercase ASCII
        // letters to be reachable. If two rows ever shared a code, the one whose Russian name
        // sorts first would win. Example: "DE" matches the Germany row and returns it.
        return normalized.Length == 2 ? All.FirstOrDefault(country => country.Code == normalized) : null;
    }

    /// <summary>
    /// Converts user input into the value to store. It returns an empty string for "not specified",
    /// the catalog's own Code string for a recognized country, and throws UserVisibleException for
    /// anything else. The exception text asks the user to pick a country from the list or leave the
    /// «Не указана» option, so callers can show its message directly. Input that Find rejects for
    /// being over 8 characters also lands in the throwing branch.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        // Must run before Find. Find returns null for null, "" and all-whitespace strings, so
        // without this check, clearing the field would throw instead of meaning "no country". Any
        // of these three inputs produces "".
        if (string.IsNullOrWhiteSpace(code)) return "";
        // Returns the entry's stored Code rather than the caller's text, so the result is always
        // uppercase and free of padding. Traces: "us" becomes "US"; " gb " becomes "GB"; "USA" has
        // length 3, so Find returns null and the exception is thrown; "zz" is well-formed but not
        // in the table, so it also throws.
        return Find(code)?.Code ?? throw new UserVisibleException("Выберите страну из списка или оставьте «Не указана».");
    }

    /// <summary>
    /// Returns a new array on each call. Its only caller here is the All initializer, so the array
    /// is built once and then discarded after sorting. Rows are listed by code, but that order has
    /// no effect because All re-sorts by Russian name; a new row can go anywhere, as long as its
    /// code is two uppercase letters and unique. Most rows pass five arguments. The rows for AX,
    /// BL, BQ, CW, MF, SS, SX and UM pass only the code and the two names, so they rely on the
    /// CountryInfo constructor accepting those three arguments alone. Code reading the extra values
    /// must allow for whatever that constructor stores when they are omitted.
    /// </summary>
    private static CountryInfo[] CreateData() =>
    [
        new("AD", "Андорра", "Andorra", 42.546245, 1.601554),
        new("AE", "ОАЭ", "United Arab Emirates", 23.424076, 53.847818),
        new("AF", "Афганистан", "Afghanistan", 33.93911, 67.709953),
        new("AG", "Антигуа и Барбуда", "Antigua and Barbuda", 17.060816, -61.796428),
        new("AI", "Ангилья", "Anguilla", 18.220554, -63.068615),
        new("AL", "Албания", "Albania", 41.153332, 20.168331),
        new("AM", "Армения", "Armenia", 40.069099, 45.038189),
        new("AO", "Ангола", "Angola", -11.202692, 17.873887),
        new("AQ", "Антарктида", "Antarctica", -75.250973, -0.071389),
        new("AR", "Аргентина", "Argentina", -38.416097, -63.616672),
        new("AS", "Американское Самоа", "American Samoa", -14.270972, -170.132217),
        new("AT", "Австрия", "Austria", 47.516231, 14.550072),
        new("AU", "Австралия", "Australia", -25.274398, 133.775136),
        new("AW", "Аруба", "Aruba", 12.52111, -69.968338),
        new("AX", "Аландские о-ва", "Åland Islands"),
        new("AZ", "Азербайджан", "Azerbaijan", 40.143105, 47.576927),
        new("BA", "Босния и Герцеговина", "Bosnia and Herzegovina", 43.915886, 17.679076),
        new("BB", "Барбадос", "Barbados", 13.193887, -59.543198),
        new("BD", "Бангладеш", "Bangladesh", 23.684994, 90.356331),
        new("BE", "Бельгия", "Belgium", 50.503887, 4.469936),
        new("BF", "Буркина-Фасо", "Burkina Faso", 12.238333, -1.561593),
        new("BG", "Болгария", "Bulgaria", 42.733883, 25.48583),
        new("BH", "Бахрейн", "Bahrain", 25.930414, 50.637772),
        new("BI", "Бурунди", "Burundi", -3.373056, 29.918886),
        new("BJ", "Бенин", "Benin", 9.30769, 2.315834),
        new("BL", "Сен-Бартелеми", "Saint Barthélemy"),
        new("BM", "Бермудские о-ва", "Bermuda", 32.321384, -64.75737),
        new("BN", "Бруней", "Brunei Darussalam", 4.535277, 114.727669),
        new("BO", "Боливия", "Bolivia, Plurinational State of", -16.290154, -63.588653),
        new("BQ", "Бонэйр, Синт-Эстатиус и Саба", "Caribbean Netherlands"),
        new("BR", "Бразилия", "Brazil", -14.235004, -51.92528),
        new("BS", "Багамы", "Bahamas", 25.03428, -77.39628),
        new("BT", "Бутан", "Bhutan", 27.514162, 90.433601),
        new("BV", "о-в Буве", "Bouvet Island", -54.423199, 3.413194),
        new("BW", "Ботсвана", "Botswana", -22.328474, 24.684866),
        new("BY", "Беларусь", "Belarus", 53.709807, 27.953389),
        new("BZ", "Белиз", "Belize", 17.189877, -88.49765),
        new("CA", "Канада", "Canada", 56.130366, -106.346771),
        new("CC", "Кокосовые о-ва", "Cocos (Keeling) Islands", -12.164165, 96.870956),
        new("CD", "Конго - Киншаса", "Congo, the Democratic Republic of the", -4.038333, 21.758664),
        new("CF", "Центрально-Африканская Республика", "Central African Republic", 6.611111, 20.939444),
        new("CG", "Конго - Браззавиль", "Congo", -0.228021, 15.827659),
        new("CH", "Швейцария", "Switzerland", 46.818188, 8.227512),
        new("CI", "Кот-д’Ивуар", "Côte d'Ivoire", 7.539989, -5.54708),
        new("CK", "о-ва Кука", "Cook Islands", -21.236736, -159.777671),
        new("CL", "Чили", "Chile", -35.675147, -71.542969),
        new("CM", "Камерун", "Cameroon", 7.369722, 12.354722),
        new("CN", "Китай", "China", 35.86166, 104.195397),
        new("CO", "Колумбия", "Colombia", 4.570868, -74.297333),
        new("CR", "Коста-Рика", "Costa Rica", 9.748917, -83.753428),
        new("CU", "Куба", "Cuba", 21.521757, -77.781167),
        new("CV", "Кабо-Верде", "Cape Verde", 16.002082, -24.013197),
        new("CW", "Кюрасао", "Curaçao"),
        new("CX", "о-в Рождества", "Christmas Island", -10.447525, 105.690449),
        new("CY", "Кипр", "Cyprus", 35.126413, 33.429859),
        new("CZ", "Чехия", "Czech Republic", 49.817492, 15.472962),
        new("DE", "Германия", "Germany", 51.165691, 10.451526),
        new("DJ", "Джибути", "Djibouti", 11.825138, 42.590275),
        new("DK", "Дания", "Denmark", 56.26392, 9.501785),
        new("DM", "Доминика", "Dominica", 15.414999, -61.370976),
        new("DO", "Доминиканская Республика", "Dominican Republic", 18.735693, -70.162651),
        new("DZ", "Алжир", "Algeria", 28.033886, 1.659626),
        new("EC", "Эквадор", "Ecuador", -1.831239, -78.183406),
        new("EE", "Эстония", "Estonia", 58.595272, 25.013607),
        new("EG", "Египет", "Egypt", 26.820553, 30.802498),
        new("EH", "Западная Сахара", "Western Sahara", 24.215527, -12.885834),
        new("ER", "Эритрея", "Eritrea", 15.179384, 39.782334),
        new("ES", "Испания", "Spain", 40.463667, -3.74922),
        new("ET", "Эфиопия", "Ethiopia", 9.145, 40.489673),
        new("FI", "Финляндия", "Finland", 61.92411, 25.748151),
        new("FJ", "Фиджи", "Fiji", -16.578193, 179.414413),
        new("FK", "Фолклендские о-ва", "Falkland Islands (Malvinas)", -51.796253, -59.523613),
        new("FM", "Федеративные Штаты Микронезии", "Micronesia, Federated States of", 7.425554, 150.550812),
        new("FO", "Фарерские о-ва", "Faroe Islands", 61.892635, -6.911806),
        new("FR", "Франция", "France", 46.227638, 2.213749),
        new("GA", "Габон", "Gabon", -0.803689, 11.609444),
        new("GB", "Великобритания", "United Kingdom", 55.378051, -3.435973),
        new("GD", "Гренада", "Grenada", 12.262776, -61.604171),
        new("GE", "Грузия", "Georgia", 42.315407, 43.356892),
        new("GF", "Французская Гвиана", "French Guiana", 3.933889, -53.125782),
        new("GG", "Гернси", "Guernsey", 49.465691, -2.585278),
        new("GH", "Гана", "Ghana", 7.946527, -1.023194),
        new("GI", "Гибралтар", "Gibraltar", 36.137741, -5.345374),
        new("GL", "Гренландия", "Greenland", 71.706936, -42.604303),
        new("GM", "Гамбия", "Gambia", 13.443182, -15.310139),
        new("GN", "Гвинея", "Guinea", 9.945587, -9.696645),
        new("GP", "Гваделупа", "Guadeloupe", 16.995971, -62.067641),
        new("GQ", "Экваториальная Гвинея", "Equatorial Guinea", 1.650801, 10.267895),
        new("GR", "Греция", "Greece", 39.074208, 21.824312),
        new("GS", "Южная Георгия и Южные Сандвичевы о-ва", "South Georgia and the South Sandwich Islands", -54.429579, -36.587909),
        new("GT", "Гватемала", "Guatemala", 15.783471, -90.230759),
        new("GU", "Гуам", "Guam", 13.444304, 144.793731),
        new("GW", "Гвинея-Бисау", "Guinea-Bissau", 11.803749, -15.180413),
        new("GY", "Гайана", "Guyana", 4.860416, -58.93018),
        new("HK", "Гонконг (САР)", "Hong Kong", 22.396428, 114.109497),
        new("HM", "о-ва Херд и Макдональд", "Heard Island and McDonald Islands", -53.08181, 73.504158),
        new("HN", "Гондурас", "Honduras", 15.199999, -86.241905),
        new("HR", "Хорватия", "Croatia", 45.1, 15.2),
        new("HT", "Гаити", "Haiti", 18.971187, -72.285215),
        new("HU", "Венгрия", "Hungary", 47.162494, 19.503304),
        new("ID", "Индонезия", "Indonesia", -0.789275, 113.921327),
        new("IE", "Ирландия", "Ireland", 53.41291, -8.24389),
        new("IL", "Израиль", "Israel", 31.046051, 34.851612),
        new("IM", "о-в Мэн", "Isle of Man", 54.236107, -4.548056),
        new("IN", "Индия", "India", 20.593684, 78.96288),
        new("IO", "Британская территория в Индийском океане", "British Indian Ocean Territory", -6.343194, 71.876519),
        new("IQ", "Ирак", "Iraq", 33.223191, 43.679291),
        new("IR", "Иран", "Iran, Islamic Republic of", 32.427908, 53.688046),
        new("IS", "Исландия", "Iceland", 64.963051, -19.020835),
        new("IT", "Италия", "Italy", 41.87194, 12.56738),
        new("JE", "Джерси", "Jersey", 49.214439, -2.13125),
        new("JM", "Ямайка", "Jamaica", 18.109581, -77.297508),
        new("JO", "Иордания", "Jordan", 30.585164, 36.238414),
        new("JP", "Япония", "Japan", 36.204824, 138.252924),
        new("KE", "Кения", "Kenya", -0.023559, 37.906193),
        new("KG", "Киргизия", "Kyrgyzstan", 41.20438, 74.766098),
        new("KH", "Камбоджа", "Cambodia", 12.565679, 104.990963),
        new("KI", "Кирибати", "Kiribati", -3.370417, -168.734039),
        new("KM", "Коморы", "Comoros", -11.875001, 43.872219),
        new("KN", "Сент-Китс и Невис", "Saint Kitts and Nevis", 17.357822, -62.782998),
        new("KP", "КНДР", "Korea, Democratic People's Republic of", 40.339852, 127.510093),
        new("KR", "Республика Корея", "Korea, Republic of", 35.907757, 127.766922),
        new("KW", "Кувейт", "Kuwait", 29.31166, 47.481766),
        new("KY", "о-ва Кайман", "Cayman Islands", 19.513469, -80.566956),
        new("KZ", "Казахстан", "Kazakhstan", 48.019573, 66.923684),
        new("LA", "Лаос", "Lao People's Democratic Republic", 19.85627, 102.495496),
        new("LB", "Ливан", "Lebanon", 33.854721, 35.862285),
        new("LC", "Сент-Люсия", "Saint Lucia", 13.909444, -60.978893),
        new("LI", "Лихтенштейн", "Liechtenstein", 47.166, 9.555373),
        new("LK", "Шри-Ланка", "Sri Lanka", 7.873054, 80.771797),
        new("LR", "Либерия", "Liberia", 6.428055, -9.429499),
        new("LS", "Лесото", "Lesotho", -29.609988, 28.233608),
        new("LT", "Литва", "Lithuania", 55.169438, 23.881275),
        new("LU", "Люксембург", "Luxembourg", 49.815273, 6.129583),
        new("LV", "Латвия", "Latvia", 56.879635, 24.603189),
        new("LY", "Ливия", "Libya", 26.3351, 17.228331),
        new("MA", "Марокко", "Morocco", 31.791702, -7.09262),
        new("MC", "Монако", "Monaco", 43.750298, 7.412841),
        new("MD", "Молдова", "Moldova, Republic of", 47.411631, 28.369885),
        new("ME", "Черногория", "Montenegro", 42.708678, 19.37439),
        new("MF", "Сен-Мартен", "Saint Martin"),
        new("MG", "Мадагаскар", "Madagascar", -18.766947, 46.869107),
        new("MH", "Маршалловы о-ва", "Marshall Islands", 7.131474, 171.184478),
        new("MK", "Северная Македония", "Macedonia, the former Yugoslav Republic of", 41.608635, 21.745275),
        new("ML", "Мали", "Mali", 17.570692, -3.996166),
        new("MM", "Мьянма (Бирма)", "Myanmar", 21.913965, 95.956223),
        new("MN", "Монголия", "Mongolia", 46.862496, 103.846656),
        new("MO", "Макао (САР)", "Macao", 22.198745, 113.543873),
        new("MP", "Северные Марианские о-ва", "Northern Mariana Islands", 17.33083, 145.38469),
        new("MQ", "Мартиника", "Martinique", 14.641528, -61.024174),
        new("MR", "Мавритания", "Mauritania", 21.00789, -10.940835),
        new("MS", "Монтсеррат", "Montserrat", 16.742498, -62.187366),
        new("MT", "Мальта", "Malta", 35.937496, 14.375416),
        new("MU", "Маврикий", "Mauritius", -20.348404, 57.552152),
        new("MV", "Мальдивы", "Maldives", 3.202778, 73.22068),
        new("MW", "Малави", "Malawi", -13.254308, 34.301525),
        new("MX", "Мексика", "Mexico", 23.634501, -102.552784),
        new("MY", "Малайзия", "Malaysia", 4.210484, 101.975766),
        new("MZ", "Мозамбик", "Mozambique", -18.665695, 35.529562),
        new("NA", "Намибия", "Namibia", -22.95764, 18.49041),
        new("NC", "Новая Каледония", "New Caledonia", -20.904305, 165.618042),
        new("NE", "Нигер", "Niger", 17.607789, 8.081666),
        new("NF", "о-в Норфолк", "Norfolk Island", -29.040835, 167.954712),
        new("NG", "Нигерия", "Nigeria", 9.081999, 8.675277),
        new("NI", "Никарагуа", "Nicaragua", 12.865416, -85.207229),
        new("NL", "Нидерланды", "Netherlands", 52.132633, 5.291266),
        new("NO", "Норвегия", "Norway", 60.472024, 8.468946),
        new("NP", "Непал", "Nepal", 28.394857, 84.124008),
        new("NR", "Науру", "Nauru", -0.522778, 166.931503),
        new("NU", "Ниуэ", "Niue", -19.054445, -169.867233),
        new("NZ", "Новая Зеландия", "New Zealand", -40.900557, 174.885971),
        new("OM", "Оман", "Oman", 21.512583, 55.923255),
        new("PA", "Панама", "Panama", 8.537981, -80.782127),
        new("PE", "Перу", "Peru", -9.189967, -75.015152),
        new("PF", "Французская Полинезия", "French Polynesia", -17.679742, -149.406843),
        new("PG", "Папуа — Новая Гвинея", "Papua New Guinea", -6.314993, 143.95555),
        new("PH", "Филиппины", "Philippines", 12.879721, 121.774017),
        new("PK", "Пакистан", "Pakistan", 30.375321, 69.345116),
        new("PL", "Польша", "Poland", 51.919438, 19.145136),
        new("PM", "Сен-Пьер и Микелон", "Saint Pierre and Miquelon", 46.941936, -56.27111),
        new("PN", "о-ва Питкэрн", "Pitcairn", -24.703615, -127.439308),
        new("PR", "Пуэрто-Рико", "Puerto Rico", 18.220833, -66.590149),
        new("PS", "Палестинские территории", "Palestine", 31.952162, 35.233154),
        new("PT", "Португалия", "Portugal", 39.399872, -8.224454),
        new("PW", "Палау", "Palau", 7.51498, 134.58252),
        new("PY", "Парагвай", "Paraguay", -23.442503, -58.443832),
        new("QA", "Катар", "Qatar", 25.354826, 51.183884),
        new("RE", "Реюньон", "Réunion", -21.115141, 55.536384),
        new("RO", "Румыния", "Romania", 45.943161, 24.96676),
        new("RS", "Сербия", "Serbia", 44.016521, 21.005859),
        new("RU", "Россия", "Russian Federation", 61.52401, 105.318756),
        new("RW", "Руанда", "Rwanda", -1.940278, 29.873888),
        new("SA", "Саудовская Аравия", "Saudi Arabia", 23.885942, 45.079162),
        new("SB", "Соломоновы о-ва", "Solomon Islands", -9.64571, 160.156194),
        new("SC", "Сейшельские о-ва", "Seychelles", -4.679574, 55.491977),
        new("SD", "Судан", "Sudan", 12.862807, 30.217636),
        new("SE", "Швеция", "Sweden", 60.128161, 18.643501),
        new("SG", "Сингапур", "Singapore", 1.352083, 103.819836),
        new("SH", "о-в Св. Елены", "Saint Helena, Ascension and Tristan da Cunha", -24.143474, -10.030696),
        new("SI", "Словения", "Slovenia", 46.151241, 14.995463),
        new("SJ", "Шпицберген и Ян-Майен", "Svalbard and Jan Mayen Islands", 77.553604, 23.670272),
        new("SK", "Словакия", "Slovakia", 48.669026, 19.699024),
        new("SL", "Сьерра-Леоне", "Sierra Leone", 8.460555, -11.779889),
        new("SM", "Сан-Марино", "San Marino", 43.94236, 12.457777),
        new("SN", "Сенегал", "Senegal", 14.497401, -14.452362),
        new("SO", "Сомали", "Somalia", 5.152149, 46.199616),
        new("SR", "Суринам", "Suriname", 3.919305, -56.027783),
        new("SS", "Южный Судан", "South Sudan"),
        new("ST", "Сан-Томе и Принсипи", "Sao Tome and Principe", 0.18636, 6.613081),
        new("SV", "Сальвадор", "El Salvador", 13.794185, -88.89653),
        new("SX", "Синт-Мартен", "Sint Maarten (Dutch part)"),
        new("SY", "Сирия", "Syrian Arab Republic", 34.802075, 38.996815),
        new("SZ", "Эсватини", "Swaziland", -26.522503, 31.465866),
        new("TC", "Тёркс и Кайкос", "Turks and Caicos Islands", 21.694025, -71.797928),
        new("TD", "Чад", "Chad", 15.454166, 18.732207),
        new("TF", "Французские Южные территории", "French Southern Territories", -49.280366, 69.348557),
        new("TG", "Того", "Togo", 8.619543, 0.824782),
        new("TH", "Таиланд", "Thailand", 15.870032, 100.992541),
        new("TJ", "Таджикистан", "Tajikistan", 38.861034, 71.276093),
        new("TK", "Токелау", "Tokelau", -8.967363, -171.855881),
        new("TL", "Восточный Тимор", "Timor-Leste", -8.874217, 125.727539),
        new("TM", "Туркменистан", "Turkmenistan", 38.969719, 59.556278),
        new("TN", "Тунис", "Tunisia", 33.886917, 9.537499),
        new("TO", "Тонга", "Tonga", -21.178986, -175.198242),
        new("TR", "Турция", "Turkey", 38.963745, 35.243322),
        new("TT", "Тринидад и Тобаго", "Trinidad and Tobago", 10.691803, -61.222503),
        new("TV", "Тувалу", "Tuvalu", -7.109535, 177.64933),
        new("TW", "Тайвань", "Taiwan", 23.69781, 120.960515),
        new("TZ", "Танзания", "Tanzania, United Republic of", -6.369028, 34.888822),
        new("UA", "Украина", "Ukraine", 48.379433, 31.16558),
        new("UG", "Уганда", "Uganda", 1.373333, 32.290275),
        new("UM", "Внешние малые о-ва (США)", "US Minor Outlying Islands"),
        new("US", "Соединенные Штаты", "United States", 37.09024, -95.712891),
        new("UY", "Уругвай", "Uruguay", -32.522779, -55.765835),
        new("UZ", "Узбекистан", "Uzbekistan", 41.377491, 64.585262),
        new("VA", "Ватикан", "Holy See (Vatican City State)", 41.902916, 12.453389),
        new("VC", "Сент-Винсент и Гренадины", "Saint Vincent and the Grenadines", 12.984305, -61.287228),
        new("VE", "Венесуэла", "Venezuela, Bolivarian Republic of", 6.42375, -66.58973),
        new("VG", "Виргинские о-ва (Великобритания)", "Virgin Islands, British", 18.420695, -64.639968),
        new("VI", "Виргинские о-ва (США)", "Virgin Islands, U.S.", 18.335765, -64.896335),
        new("VN", "Вьетнам", "Viet Nam", 14.058324, 108.277199),
        new("VU", "Вануату", "Vanuatu", -15.376706, 166.959158),
        new("WF", "Уоллис и Футуна", "Wallis and Futuna Islands", -13.768752, -177.156097),
        new("WS", "Самоа", "Samoa", -13.759029, -172.104629),
        new("YE", "Йемен", "Yemen", 15.552727, 48.516388),
        new("YT", "Майотта", "Mayotte", -12.8275, 45.166244),
        new("ZA", "Южно-Африканская Республика", "South Africa", -30.559482, 22.937506),
        new("ZM", "Замбия", "Zambia", -13.133897, 27.849332),
        new("ZW", "Зимбабве", "Zimbabwe", -19.015438, 29.154857)
    ];
}
