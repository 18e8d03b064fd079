using System;

namespace MediaController.MediaRenderer
{
    /// <summary>
    /// A failed renderer operation, named by its StandardError.
    /// </summary>
    public class StandardErrorException : Exception
    {
        public StandardErrorException(StandardError error)
            : base(error.ToString())
        {
            Error = error;
        }

        public StandardError Error { get; private set; }
    }
}
