namespace WelretraCommon.AgentModels
{
    public static class AgentRequest
    {
        /// <summary>A typed request argument (e.g. the page to fetch).</summary>
        public class Object<T>
        {
            public Object(T value) => Value = value;

            public T Value { get; }

            public static implicit operator Object<T>(T value) => new Object<T>(value);
        }
    }
}
