namespace GALREVAN.ProjectManagement.Business.Configs
{
    public class StatusByDateSettings
    {
        /// <summary>
        /// Parameterless, so the settings can be built and filled through setters; an unset value
        /// stays 0.
        /// </summary>
        public StatusByDateSettings() { }

        /// <summary>
        /// Số ngày nhắc trước ngày kết thúc đến hạn
        /// </summary>     
        public int NumberDayCalcSoonOverToDate { get; set; }
    }
}
