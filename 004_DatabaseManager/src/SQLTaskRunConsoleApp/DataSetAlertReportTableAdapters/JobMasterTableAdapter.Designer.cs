namespace SQLTaskRunConsoleApp.DataSetAlertReportTableAdapters {
    
    
    public class JobMasterTableAdapter {
        public JobMasterTableAdapter() {
        }
    }
}
