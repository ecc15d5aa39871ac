namespace Microsoft.WindowsAPICodePack.Net
{
    /// <summary>Informs the system of a change in a network's properties.</summary>
    [System.Flags]
    public enum NetworkPropertyChange
    {
        /// <summary>A change in the connection properties of the network-for example, connected or disconnected. This change type also pertains to the <see cref="Network.IsConnected"></see> and <see cref="Network.IsConnectedToInternet"></see> properties.</summary>
        Connection = 1,
        /// <summary>A change in the description of the network. This change type also pertains to the <see cref="Network.Description"></see> property.</summary>
        Description = 2,
        /// <summary>A change in the network's icon. This change type also pertains to the <see cref="Network.IconBytes"></see> property.</summary>
        Icon = 8,
        /// <summary>A change in the name of the network. This change type also pertains to the <see cref="Network.Name"></see> property.</summary>
        Name = 4,
        /// <summary>A change in the network's category. This change type also pertains to the <see cref="Network.Category"></see> property.</summary>
        Category = 16,
    }
}
