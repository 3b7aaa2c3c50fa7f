/*
 * Adapts any object-to-string function to IJsonConvert: ToJson hands its argument to the function
 * given at construction and returns that function's result.
 */
using System;

namespace midafen.Serialization
{
    public class JsonDelegate : IJsonConvert
    {
        private Func<object, string> func;

        public JsonDelegate(Func<object, string> func)
        {
            this.func = func;
        }

        public string ToJson(object obj)
        {
            return func.Invoke(obj);
        }
    }
}
