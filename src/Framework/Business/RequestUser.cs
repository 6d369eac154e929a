using System;

namespace GALREVAN.Framework.Business
{
    /// <summary>
    /// The user on whose behalf a change is made.
    /// </summary>
    public class RequestUser
    {
        public Guid Id { get; set; }
    }
}
