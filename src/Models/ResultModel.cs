namespace backstage.Models
{
    /// <summary>
    /// What ICallApi.CallAPI gives back, and what the AJAX actions answer with.
    /// </summary>
    public class ResultModel
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }
}
