using System;

namespace QuikLauncher
{
    /// <summary>
    /// A fault the user can fix, such as the launcher placed in the wrong folder.
    /// </summary>
    [Serializable]
    public class UserException : Exception
    {
        public UserException(string message)
            : base(message)
        {
        }
    }
}
