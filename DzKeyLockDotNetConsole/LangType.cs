namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    /// <summary>
    /// The DWORD registry value "language" under Software\MelraliaDASS\DzKeyLockProduct.
    /// </summary>
    public enum LangType : int
    {
        /// <summary>
        /// Any stored value other than ENGLISH leaves the default UI culture.
        /// </summary>
        KOREAN = 0,
        ENGLISH = 1,
    }
}
