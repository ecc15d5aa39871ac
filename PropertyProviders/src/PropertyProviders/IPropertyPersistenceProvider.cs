namespace PropertyProviders
{
    /// <summary>
    /// This interface is used to provide a generic persistance API for various providers
    /// to store property values in an implementation-dependent manner. For example,
    /// a provider may wish to store properties dynamically that are not represensted in
    /// the Windows Settings.settings configuration file (as being a valid type).
    /// </summary>
    public interface IPropertyPersistenceProvider
    {
        /// <summary>
        /// Gets the value of the specified property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="PropertyName">Name of the property to get.</param>
        /// <returns></returns>
        T GetValue<T> (string PropertyName);

        /// <summary>
        /// Sets the specified property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="PropertyName">Name of the property to set.</param>
        /// <param name="Value">Value of the property to set.</param>
        void SetValue<T> (string PropertyName, T Value);
    }

}
