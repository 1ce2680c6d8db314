using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;

namespace TORBETOR.SDK.Kernel
{
    public static class LibUtility
    {
        /// <summary>
        /// Turns a failure into one exception whose message carries the innermost message and
        /// every entity validation error, with the original as its inner exception.
        /// </summary>
        public static Exception ProcessException(this Exception exception)
        {
            var messages = new List<string> { exception.GetBaseException().Message };
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (e is DbEntityValidationException validation)
                {
                    messages.AddRange(validation.EntityValidationErrors.SelectMany(r => r.ValidationErrors
                        .Select(v => $"{r.Entry.Entity.GetType().Name}.{v.PropertyName}: {v.ErrorMessage}")));
                }
            }
            return new Exception(string.Join(Environment.NewLine, messages), exception);
        }
    }
}
