namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// A MES request body holding one value.
    /// </summary>
    public class MesRequest<T>
    {
        public MesRequest(T data)
        {
            this.data = data;
        }

        public T data { get; set; }
    }
}
