/*
 * Translates English economic-event titles into Vietnamese. Titles ending in " Speaks" have known
 * speaker prefixes rewritten. Other titles are split by a regex into a country adjective, an
 * edition, an issuer prefix, a base name and a change-period suffix, and each present part adds
 * its Vietnamese suffix. Titles whose base name is not in Names come back unchanged.
 */
namespace LichTin;

static class EventNames
{
    /// <summary>
    /// Keys ignore case, and several English titles share one Vietnamese text. Because this uses
    /// indexer syntax, a repeated key would overwrite the earlier entry without an error.
    /// </summary>
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Non-Farm Employment Change"] = "Việc làm phi nông nghiệp Mỹ",
        ["ADP Non-Farm Employment Change"] = "Việc làm khu vực tư nhân Mỹ (ADP)",
        ["ADP Weekly Employment Change"] = "Thay đổi việc làm hàng tuần (ADP)",
        ["Federal Funds Rate"] = "Lãi suất Fed",
        ["Average Hourly Earnings"] = "Thu nhập bình quân theo giờ",
        ["Average Cash Earnings"] = "Thu nhập tiền mặt bình quân",
        ["Crude Oil Inventories"] = "Tồn kho dầu thô Mỹ",
        ["Initial Claims"] = "Đơn xin trợ cấp thất nghiệp Mỹ",
        ["Unemployment Claims"] = "Đơn xin trợ cấp thất nghiệp Mỹ",
        ["Consumer Price Index"] = "Chỉ số giá tiêu dùng (CPI)",
        ["CPI"] = "Chỉ số giá tiêu dùng (CPI)",
        ["Core CPI"] = "CPI lõi",
        ["CPI Flash Estimate"] = "Ước tính nhanh CPI",
        ["Core CPI Flash Estimate"] = "Ước tính nhanh CPI lõi",
        ["PPI"] = "Chỉ số giá sản xuất (PPI)",
        ["ISM Manufacturing PMI"] = "PMI sản xuất ISM",
        ["ISM Manufacturing Prices"] = "Chỉ số giá sản xuất ISM",
        ["ISM Services PMI"] = "PMI dịch vụ ISM",
        ["Trade Balance"] = "Cán cân thương mại",
        ["Goods Trade Balance"] = "Cán cân thương mại hàng hóa",
        ["USD-Denominated Trade Balance"] = "Cán cân thương mại tính bằng USD",
        ["JOLTS Job Openings"] = "Số vị trí tuyển dụng JOLTS",
        ["Labor Productivity"] = "Năng suất lao động",
        ["Nonfarm Productivity"] = "Năng suất lao động phi nông nghiệp",
        ["Unit Labor Costs"] = "Chi phí lao động trên mỗi đơn vị sản phẩm",
        ["Unemployment Rate"] = "Tỷ lệ thất nghiệp",
        ["Monthly Unemployment Rate"] = "Tỷ lệ thất nghiệp hàng tháng",
        ["Quarterly Unemployment Rate"] = "Tỷ lệ thất nghiệp hàng quý",
        ["Unemployment Change"] = "Thay đổi số người thất nghiệp",
        ["Employment Change"] = "Thay đổi số việc làm",
        ["FOMC Press Conference"] = "Họp báo FOMC",
        ["FOMC Economic Projections"] = "Dự báo kinh tế của FOMC",
        ["FOMC Statement"] = "Thông cáo FOMC",
        ["SNB Policy Rate"] = "Lãi suất chính sách SNB",
        ["SNB Monetary Policy Assessment"] = "Đánh giá chính sách tiền tệ của SNB",
        ["GDP"] = "GDP",
        ["GDP Price Index"] = "Chỉ số giá GDP",
        ["Retail Sales"] = "Doanh số bán lẻ",
        ["Industrial Production"] = "Sản lượng công nghiệp",
        ["Consumer Confidence"] = "Niềm tin người tiêu dùng",
        ["Consumer Credit"] = "Tín dụng tiêu dùng",
        ["Consumer Inflation Expectations"] = "Kỳ vọng lạm phát của người tiêu dùng",
        ["Manufacturing PMI"] = "PMI sản xuất",
        ["Services PMI"] = "PMI dịch vụ",
        ["Non-Manufacturing PMI"] = "PMI phi sản xuất",
        ["Manufacturing Sales"] = "Doanh số ngành sản xuất",
        ["Manufacturing Production"] = "Sản lượng ngành sản xuất",
        ["Construction PMI"] = "PMI xây dựng",
        ["Construction Output"] = "Sản lượng xây dựng",
        ["Construction Spending"] = "Chi tiêu xây dựng",
        ["Factory Orders"] = "Đơn đặt hàng nhà máy",
        ["Machine Tool Orders"] = "Đơn đặt hàng máy công cụ",
        ["Building Approvals"] = "Số giấy phép xây dựng được duyệt",
        ["Building Consents"] = "Số giấy phép xây dựng được duyệt",
        ["Building Permits"] = "Giấy phép xây dựng",
        ["Current Account"] = "Cán cân tài khoản vãng lai",
        ["Bank Holiday"] = "Ngày nghỉ ngân hàng",
        ["Bank Lending"] = "Cho vay ngân hàng",
        ["Cash Rate"] = "Lãi suất tiền mặt",
        ["Official Cash Rate"] = "Lãi suất tiền mặt chính thức",
        ["Overnight Rate"] = "Lãi suất qua đêm",
        ["Eurogroup Meetings"] = "Cuộc họp Eurogroup",
        ["ECOFIN Meetings"] = "Cuộc họp ECOFIN",
        ["OPEC Meetings"] = "Cuộc họp OPEC",
        ["OPEC-JMMC Meetings"] = "Cuộc họp ủy ban giám sát OPEC (JMMC)",
        ["Natural Gas Storage"] = "Tồn kho khí tự nhiên",
        ["RICS House Price Balance"] = "Cân bằng giá nhà RICS",
        ["GDT Price Index"] = "Chỉ số giá GDT",
        ["Commodity Prices"] = "Giá hàng hóa",
        ["Existing Home Sales"] = "Doanh số nhà ở hiện hữu",
        ["Housing Starts"] = "Số nhà khởi công",
        ["Federal Budget Balance"] = "Cán cân ngân sách liên bang",
        ["Household Spending"] = "Chi tiêu hộ gia đình",
        ["Foreign Currency Reserves"] = "Dự trữ ngoại tệ",
        ["Wholesale Inventories"] = "Tồn kho bán buôn",
        ["Mortgage Approvals"] = "Số khoản vay mua nhà được duyệt",
        ["Monetary Base"] = "Cơ sở tiền tệ",
        ["M2 Money Stock"] = "Cung tiền M2",
        ["M4 Money Supply"] = "Cung tiền M4",
        ["Private Sector Credit"] = "Tín dụng khu vực tư nhân",
        ["Visitor Arrivals"] = "Lượt khách đến",
        ["UoM Consumer Sentiment"] = "Tâm lý người tiêu dùng (Đại học Michigan)",
        ["UoM Inflation Expectations"] = "Kỳ vọng lạm phát (Đại học Michigan)",
        ["Index of Services"] = "Chỉ số dịch vụ",
        ["Leading Indicators"] = "Các chỉ báo kinh tế dẫn dắt",
        ["Bank Rate"] = "Lãi suất ngân hàng trung ương",
        ["Capital Spending"] = "Chi tiêu vốn",
        ["Company Operating Profits"] = "Lợi nhuận hoạt động doanh nghiệp",
        ["Business Confidence"] = "Niềm tin kinh doanh",
        ["Net Lending to Individuals"] = "Cho vay ròng đối với cá nhân",
        ["API Weekly Statistical Bulletin"] = "Bản tin thống kê hàng tuần của API",
        ["10-y Bond Auction"] = "Đấu giá trái phiếu 10 năm",
        ["30-y Bond Auction"] = "Đấu giá trái phiếu 30 năm",
        ["Mid-Year Economic and Fiscal Outlook"] = "Triển vọng kinh tế và tài khóa giữa năm",
        ["Overseas Trade Index"] = "Chỉ số ngoại thương",
        ["Economy Watchers Sentiment"] = "Tâm lý của giới quan sát kinh tế",
        ["Parliamentary Election"] = "Bầu cử quốc hội",
        ["Rate Statement"] = "Thông cáo lãi suất",
        ["Press Conference"] = "Họp báo",
        ["Monetary Policy Statement"] = "Thông cáo chính sách tiền tệ",
        ["ANZ Commodity Prices"] = "Chỉ số giá hàng hóa ANZ",
        ["ANZ Job Advertisements"] = "Tin tuyển dụng ANZ",
        ["BRC Retail Sales Monitor"] = "Chỉ số theo dõi doanh số bán lẻ BRC",
        ["BRC Shop Price Index"] = "Chỉ số giá tại cửa hàng BRC",
        ["BSI Manufacturing Index"] = "Chỉ số sản xuất BSI",
        ["BusinessNZ Manufacturing Index"] = "Chỉ số sản xuất BusinessNZ",
        ["CB Leading Index"] = "Chỉ số kinh tế dẫn dắt của CB",
        ["Challenger Job Cuts"] = "Số việc làm bị cắt giảm theo Challenger",
        ["Ivey PMI"] = "PMI Ivey", ["Chicago PMI"] = "PMI Chicago",
        ["KOF Economic Barometer"] = "Chỉ báo kinh tế KOF",
        ["Lloyds HPI"] = "Chỉ số giá nhà Lloyds",
        ["Nationwide HPI"] = "Chỉ số giá nhà Nationwide",
        ["MI Inflation Gauge"] = "Chỉ báo lạm phát MI",
        ["NFIB Small Business Index"] = "Chỉ số doanh nghiệp nhỏ NFIB",
        ["Omdia Total Vehicle Sales"] = "Tổng doanh số xe theo Omdia",
        ["RCM/TIPP Economic Optimism"] = "Chỉ số lạc quan kinh tế RCM/TIPP",
        ["Sentix Investor Confidence"] = "Niềm tin nhà đầu tư Sentix",
    };
    /// <summary>
    /// Lookup here is case-sensitive, unlike Names. When the regex captures no country, the empty
    /// group value matches nothing and no country is added.
    /// </summary>
    static readonly Dictionary<string, string> Countries = new()
    { ["German"] = "Đức", ["Italian"] = "Ý", ["French"] = "Pháp", ["Spanish"] = "Tây Ban Nha" };

    internal static string Vietnamese(string title)
    {
        // "[..^7]" strips the seven characters of " Speaks". The plain replacements apply anywhere
        // in the string, while the regex only rewrites a leading BOE, BOJ or RBA "Gov "; for
        // example, "BOE Gov <name> Speaks" becomes "Thống đốc BOE <name> phát biểu".
        if (title.EndsWith(" Speaks", StringComparison.Ordinal))
            return System.Text.RegularExpressions.Regex.Replace(
                title[..^7].Replace("FOMC Member ", "Thành viên FOMC ")
                    .Replace("MPC Member ", "Thành viên MPC ")
                    .Replace("Treasury Sec ", "Bộ trưởng Tài chính Mỹ ")
                    .Replace("German Buba President ", "Chủ tịch Bundesbank ")
                    .Replace("ECB President-Designate ", "Chủ tịch ECB được chỉ định ")
                    .Replace("ECB President ", "Chủ tịch ECB "),
                "^(BOE|BOJ|RBA) Gov ", "Thống đốc $1 ") + " phát biểu";
        // The lazy base-name group leaves a trailing period code to group 5. For example, "German
        // Prelim CPI m/m" captures German, Prelim, an empty issuer, "CPI" and "m/m".
        var m = System.Text.RegularExpressions.Regex.Match(title,
            "^(?:(German|Italian|French|Spanish) )?(?:(Final|Revised|Prelim) )?(?:(SNB|BOC|RBA|RBNZ|ANZ|NAB|RatingDog) )?(.+?)(?: (m/m|q/q|y/y|q/y|3m/3m))?$");
        // For example, an empty title does not match, because the base name needs at least one
        // character.
        if (!m.Success) return title;
        var region = m.Groups[3].Value;
        // The issuer plus base name is tried first, so entries such as "SNB Policy Rate" win; Trim
        // removes the leading space left when there is no issuer.
        if (!Names.TryGetValue((region + " " + m.Groups[4].Value).Trim(), out var name))
        {
            // As a fallback the base name alone is looked up and the issuer is appended; for
            // example, "RBA Cash Rate" becomes "Lãi suất tiền mặt RBA".
            if (!Names.TryGetValue(m.Groups[4].Value, out name)) return title;
            if (region.Length > 0) name += " " + region;
        }
        // Traced through, "German Prelim CPI m/m" gives "Chỉ số giá tiêu dùng (CPI) Đức (sơ bộ)
        // (tháng)": country, then edition, then period.
        if (Countries.TryGetValue(m.Groups[1].Value, out var country)) name += " " + country;
        var suffix = m.Groups[2].Value switch { "Final" => " (chính thức)", "Revised" => " (điều chỉnh)", "Prelim" => " (sơ bộ)", _ => "" };
        // The switch expression binds tighter than "+", so the period text is appended last.
        return name + suffix + m.Groups[5].Value switch
        { "m/m" => " (tháng)", "q/q" => " (quý)", "y/y" => " (so cùng kỳ năm trước)",
          "q/y" => " (quý so với cùng kỳ năm trước)", "3m/3m" => " (so với 3 tháng trước)", _ => "" };
    }
}
