// Stand-in for the CMS REST store types (EPiServer.Shell.Services.Rest): JSON results with an
// item range taken from and written to the Range and Content-Range headers.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace EPiServer.Shell.Services.Rest
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RestStoreAttribute : Attribute
    {
        public RestStoreAttribute(string storeName) => StoreName = storeName;

        public string StoreName { get; }
    }

    public abstract class RestControllerBase : Controller
    {
        protected RestResult Rest(object data) => new() { Data = data };
    }

    public abstract class RestResultBase : ActionResult
    {
    }

    public class RestResult : RestResultBase
    {
        public object? Data { get; set; }
        public ItemRange? Range { get; set; }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;
            if (Range is { } range)
                response.Headers["Content-Range"] = $"items {range.Start}-{range.End}/{range.Total}";
            await response.WriteAsJsonAsync(Data, context.HttpContext.RequestAborted);
        }
    }

    public class RestStatusCodeResult : RestResultBase
    {
        public RestStatusCodeResult(HttpStatusCode statusCode, string? statusDescription = null)
        {
            StatusCode = statusCode;
            StatusDescription = statusDescription;
        }

        public HttpStatusCode StatusCode { get; }
        public string? StatusDescription { get; }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;
            response.StatusCode = (int)StatusCode;
            if (StatusDescription is not null)
                await response.WriteAsync(StatusDescription, context.HttpContext.RequestAborted);
        }
    }

    /// <summary>An inclusive range of items, bound from a request header such as "Range: items=0-49".</summary>
    [ModelBinder(typeof(ItemRangeModelBinder))]
    public class ItemRange
    {
        public int? Start { get; set; }
        public int? End { get; set; }
        public int? Total { get; set; }
        public int? Length => End - Start + 1;
    }

    internal sealed partial class ItemRangeModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var match = RangeHeader().Match(bindingContext.HttpContext.Request.Headers.Range.ToString());
            bindingContext.Result = match.Success
                ? ModelBindingResult.Success(new ItemRange { Start = int.Parse(match.Groups[1].Value), End = int.Parse(match.Groups[2].Value) })
                : ModelBindingResult.Success(null);
            return Task.CompletedTask;
        }

        [GeneratedRegex(@"^items=(\d{1,9})-(\d{1,9})$")]
        private static partial Regex RangeHeader();
    }
}
