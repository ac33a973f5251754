namespace HostService
{
    partial class HostService
    {
        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        /**
         * Dispose of used resources 
         * */
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
            }
            catch (System.Exception) { }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /**
         * Create the event log for this service 
         * */
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            // 
            // HostService
            // 
            this.CanShutdown = true;
            this.ServiceName = "Evolution host service";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();

        }

        private System.Diagnostics.EventLog eventLog;
        #endregion
    }
}
