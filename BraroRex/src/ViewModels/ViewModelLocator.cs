namespace BraroRex.ViewModels
{
    /// <summary>
    /// Holds the one ServiceModel every view model shares.
    /// </summary>
    public static class ViewModelLocator
    {
        /// <summary>
        /// Created on first use, because the ServiceModel constructor needs App.Current.IPCService.
        /// </summary>
        public static ServiceModel ServiceModel
        {
            get
            {
                return _ServiceModel ?? (_ServiceModel = new ServiceModel());
            }
        }
        private static ServiceModel _ServiceModel;
    }
}
