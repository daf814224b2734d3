/*
 * Holds the connection settings for the platform client: token and API endpoints, credentials,
 * user id and two flags. Both endpoints are required and have default values.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace EPiServer.Cms.CmpIntegration.CmpClient
{
    public class CmpClientOptions
    {
        [Required]
        public Uri TokenUrl { get; set; } = new Uri("https://accounts.cmp.dalnonix.com/o/oauth2/v1/token");

        /// <summary>
        /// DefaultCmpOptionsFactory returns no option sets when this or ClientSecret is null or
        /// empty.
        /// </summary>
        public string? ClientId { get; set; }

        public string? ClientSecret { get; set; }

        public string? UserId { get; set; }

        [Required]
        public Uri ApiUrl { get; set; } = new Uri("https://api.cmp.dalnonix.com/v3/");

        public bool UseHmacAuthentication { get; set; } = true;

        public bool DegradedMode { get; set; }
    }
}
