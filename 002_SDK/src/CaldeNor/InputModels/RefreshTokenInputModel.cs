namespace CaldeNor.InputModels
{
    /// <summary>
    /// Serialized by Newtonsoft with these property names as the JSON body of the refresh request.
    /// </summary>
    public class RefreshTokenInputModel
    {
        public string RefreshToken { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
