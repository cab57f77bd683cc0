namespace QUANOFEN
{
    /// <summary>
    /// A delegate function to save the user inputted password out to the database.
    /// </summary>
    /// <param name="enabled">True if they enabled a password, false if they disabled it.</param>
    /// <param name="password">The password they entered.</param>
    public delegate void SavePasswordCallback(bool enabled, string password);
}
