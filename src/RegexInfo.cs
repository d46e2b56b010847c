/*
 * Tracks one pattern's results across the lines passed to collectLineStats: whether any line
 * matched, how many matched, and the first matching line. Each result is returned as a T_Cooked
 * named by the prefix plus the given suffix. Before any match, the status is "0", the count 0 and
 * the first line empty.
 */
namespace dradaria.agent.module.glfm
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using dradaria.agent.framework.serverproxy;

    public class RegexInfo
    {

        private String m_scan_regex_name;
        private String m_scan_regLine_name = "0";
        private String m_scan_regCount_name;

        private String m_scan_regex_value = "0";
        private String m_scan_regline_value;
        private int m_scan_regCount_value = 0;
        private String m_regex;

        /// <summary>
        /// Each metric name is the prefix followed by the matching suffix.
        /// </summary>
        public RegexInfo(String pRegex, String p_scan_regex_name,
            String p_scan_regLine_name, String p_scan_regCount_name, String prefix)
        {
            m_regex = pRegex;
            m_scan_regex_name = new StringBuilder(prefix).Append(p_scan_regex_name).ToString();
            m_scan_regLine_name = new StringBuilder(prefix).Append(p_scan_regLine_name).ToString(); 
            m_scan_regCount_name = new StringBuilder(prefix).Append(p_scan_regCount_name).ToString(); 

        }

        /// <summary>
        /// Invalid regex syntax makes Regex.IsMatch throw ArgumentException, and the pattern is
        /// then used as a plain case-insensitive substring. Only the first matching line is stored.
        /// </summary>
        public void collectLineStats(String line)
        {
           
            bool regExMatched = false;
            try
            {
                regExMatched = Regex.IsMatch(line, m_regex );
            }
            catch (ArgumentException)
            {
                 regExMatched = line.IndexOf(m_regex, 0, StringComparison.CurrentCultureIgnoreCase) >=0;
            }
            if (regExMatched)
            {
                m_scan_regex_value = "1";

                m_scan_regCount_value++;

                if (m_scan_regCount_value == 1)
                {
                    m_scan_regline_value = line;
                }
            }
            
        }

        public T_Cooked getRegexStatusInfo()
        {
            T_Cooked cooked = new T_Cooked();
            cooked.ScanDetail = m_scan_regex_name;
            cooked.CookedData = m_scan_regex_value;
            return cooked;
        }

        public T_Cooked getRegexCountInfo()
        {
            T_Cooked cooked = new T_Cooked();
            cooked.ScanDetail = m_scan_regCount_name;
            cooked.CookedData = m_scan_regCount_value.ToString();
            return cooked;
        }

        /// <summary>
        /// Returns the first matched line trimmed and cut to 250 characters, or an empty string if
        /// no line matched.
        /// </summary>
        public T_Cooked getFirstLineInfo()
        {
            T_Cooked cooked = new T_Cooked();
            cooked.ScanDetail = m_scan_regLine_name;
            
            String s = "";
            if (m_scan_regline_value != null)
            {
                String trimed = m_scan_regline_value.Trim();
                
                s = trimed;
                if (trimed.Length > 250)
                {
                    s = trimed.Remove(250);
                }
            }
            cooked.CookedData = s;
            return cooked;
        }

       

    }
}
