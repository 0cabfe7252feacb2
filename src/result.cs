/// <summary>
/// 接口返回结果：code 状态码，msg 提示信息，data 数据，count 数据条数
/// </summary>
public class result<T>
{
    public int code { get; set; }
    public string msg { get; set; }
    public T data { get; set; }
    public int count { get; set; }
}
