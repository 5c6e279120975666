// Stand-in for H.Formatters, which no registry here serves: only the interface that
// PipeJsonFormatter implements.
namespace H.Formatters
{
    public interface IFormatter
    {
        byte[] Serialize(object obj);

        T Deserialize<T>(byte[] bytes);
    }
}
