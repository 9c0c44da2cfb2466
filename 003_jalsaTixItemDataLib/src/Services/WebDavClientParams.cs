using System.Net;


namespace jalsaTix.ItemDataLib.Services
{
    /// <summary>
    /// WebDAV授权参数
    /// </summary>
    public class WebDavClientParams
    {
        /// <summary>
        /// 指定默认授权
        /// </summary>
        public WebDavClientParams()
        {
            // These defaults apply only when an object initializer does not override them; the
            // required members must still be set.
            UseDefaultCredentials = true;
            // Starts empty rather than null so callers can add headers without a null check.
            DefaultRequestHeaders = new Dictionary<string, string>();
            PreAuthenticate = true;
            UseProxy = true;
        }

        /// <summary>
        /// 用户名
        /// </summary>
        public required string Username { get; set; } = default!;

        /// <summary>
        /// 密码
        /// </summary>
        public required string Password { get; set; } = default!;

        /// <summary>
        /// 是否使用默认授权
        /// </summary>
        public bool UseDefaultCredentials { get; set; }

        /// <summary>
        /// 服务器地址
        /// </summary>
        public required Uri BaseAddress { get; set; } =default!;

        /// <summary>
        /// 证书授权
        /// </summary>
        public ICredentials Credentials { get; set; }=default!;

        /// <summary>
        /// 请求头
        /// </summary>
        public IDictionary<string, string> DefaultRequestHeaders { get; set; }

        /// <summary>
        /// 预授权
        /// </summary>
        public bool PreAuthenticate { get; set; }
        /// <summary>
        /// 代理
        /// </summary>
        public IWebProxy Proxy { get; set; }=default!;
        /// <summary>
        /// 超时
        /// </summary>
        public TimeSpan? Timeout { get; set; }
        /// <summary>
        /// 启用代理
        /// </summary>
        public bool UseProxy { get; set; }
    }
}
