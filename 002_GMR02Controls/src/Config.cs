/*
 * Plain settable properties with no validation; each stays null until assigned.
 */
namespace GM_R_02.Controls
{
    public class Config
    {
        public string ftpServerIP { get; set; }
        public string ftpUserID { get; set; }
        public string ftpPassword { get; set; }
    }
}
