/*
 * Plain exception type that carries a message and no other state.
 */
using System;

namespace AppEngine.AppException
{
    public class InitializationRequired : Exception
    {
        public InitializationRequired(String message) : base(message) { }
    }
}
