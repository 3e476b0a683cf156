namespace Bridedex.obroMex.JalbeTix
{
    public static class Test
    {
        public static int ConvertToAscii(char c)
        {
            return c;
        }
    }

    /// <summary>
    /// A MES request body holding one value.
    /// </summary>
    public class e<T>
    {
        public e(T data)
        {
            this.data = data;
        }

        public T data { get; set; }
    }
}
