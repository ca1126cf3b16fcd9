/*
 * Collects claims for a JSON web token through chained setters and turns them into a dictionary or
 * a JSON string. Create presets the issuer, the audience and the issued-at time (the current UTC
 * time converted by EpochTime.ToEpoch). Each With method overwrites its field and returns the same
 * instance, so a later call replaces an earlier one. Payload always emits iat and adds every other
 * claim only when it has a value. Serialize converts that dictionary with Json.NET.
 */
namespace Fennetia.Container.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;

    public class JwtPayloadBuilder
    {
        /// <summary>
        /// Default iss and aud claims that Create applies; a builder made with new starts without
        /// them.
        /// </summary>
        public const string FennetiaIssuer = "vendor.example";
        public const string CompatibilityPackageAudience = "vendor-container";
        private string _packageHash;
        private string _issuer;
        private string _audience;
        private string _machineHash;
        private string _userHash;
        private string _partnerId;
        private string _subject;
        /// <summary>
        /// Starts as an empty array rather than null, so Payload can call Any on it when WithScope
        /// was never called.
        /// </summary>
        private Scope[] _scopes = new Scope[0];
        private string _packageId;
        /// <summary>
        /// A plain long, so iat is always written; it is 0 unless Create or WithIssuedAt set it.
        /// </summary>
        private long _issuedAt;
        /// <summary>
        /// Nullable, so exp appears only after WithExpiry has been called; an expiry of 0 still
        /// counts as set.
        /// </summary>
        private long? _expiresAt;
        private string _customerId;
        private string _customerName;

        /// <summary>
        /// DateTime.UtcNow is read when the builder is created, so iat records creation time, not
        /// the time Payload or Serialize runs.
        /// </summary>
        public static JwtPayloadBuilder Create()
        {
            return
                new JwtPayloadBuilder()
                    .WithIssuer(FennetiaIssuer)
                    .WithAudience(CompatibilityPackageAudience)
                    .WithIssuedAt(EpochTime.ToEpoch(DateTime.UtcNow));
        }
        
        public JwtPayloadBuilder WithIssuer(string issuer)
        {
            _issuer = issuer;
            return this;
        }
        
        public JwtPayloadBuilder WithAudience(string audience) 
        {
            _audience = audience;
            return this;
        }

        public JwtPayloadBuilder WithCustomer(string customerId, string customerName)
        {
            _customerId = customerId;
            _customerName = customerName;
            return this;
        }

        public JwtPayloadBuilder WithPartnerId(string partnerId)
        {
            _partnerId = partnerId;
            return this;
        }
        
        /// <summary>
        /// Replaces rather than appends: WithScope(a).WithScope(b) keeps only b. Calling it with no
        /// arguments stores an empty array, which drops the scope claim.
        /// </summary>
        public JwtPayloadBuilder WithScope(params Scope[] scopes)
        {
            _scopes = scopes;
            return this;
        }

        public JwtPayloadBuilder WithMachineHash(string machineHash)
        {
            _machineHash = machineHash;
            return this;
        }

        public JwtPayloadBuilder WithUserHash(string userHash)
        {
            _userHash = userHash;
            return this;
        }

        public JwtPayloadBuilder WithSubject(string subject)
        {
            _subject = subject;
            return this;
        }

        public JwtPayloadBuilder WithPackageHash(string packageHash)
        {
            _packageHash = packageHash;
            return this;
        }

        public JwtPayloadBuilder WithPackageId(string packageId)
        {
            _packageId = packageId;
            return this;
        }
        
        public JwtPayloadBuilder WithIssuedAt(long issuedAt)
        {
            _issuedAt = issuedAt;
            return this;
        }
        
        public JwtPayloadBuilder WithExpiry(long expiresAt)
        {
            _expiresAt = expiresAt;
            return this;
        }

        public Dictionary<string, object> Payload()
        {
            // iat goes in unconditionally, before any optional claim.
            Dictionary<string, object> dict = new Dictionary<string, object>() { { "iat", _issuedAt } };
            
            // Empty strings are treated like null here and in the checks below, so the claim is
            // left out rather than written as "".
            if (!string.IsNullOrEmpty(_issuer))
            {
                dict.Add("iss", _issuer);
            }

            if (!string.IsNullOrEmpty(_audience))
            {
                dict.Add("aud", _audience);
            }

            if (_scopes.Any())
            {
                // Scopes are joined with single spaces using each Scope's ToString; two scopes A
                // and B become "A B".
                dict.Add("scope", string.Join(" ", _scopes.ToList()));
            }
            
            if (!string.IsNullOrEmpty(_machineHash))
            {
                dict.Add("mhash", _machineHash);
            }

            if (!string.IsNullOrEmpty(_userHash))
            {
                dict.Add("uhash", _userHash);
            }

            if (!string.IsNullOrEmpty(_partnerId))
            {
                dict.Add("pid", _partnerId);
            }
            
            if (!string.IsNullOrEmpty(_subject))
            {
                dict.Add("sub", _subject);
            }

            if (!string.IsNullOrEmpty(_packageHash))
            {
                dict.Add("chash", _packageHash);
            }

            if (!string.IsNullOrEmpty(_packageId))
            {
                dict.Add("conid", _packageId);
            }

            if (!string.IsNullOrEmpty(_customerId))
            {
                dict.Add("cid", _customerId);
            }
            
            if (!string.IsNullOrEmpty(_customerName))
            {
                dict.Add("cnm", _customerName);
            }


            if (_expiresAt.HasValue)
            {
                // Boxing a nullable that has a value stores the underlying long, so exp is
                // serialised as a plain number.
                dict.Add("exp", _expiresAt);
            }

            return dict;
        }

        /// <summary>
        /// Builds a fresh dictionary on every call, so setters called between two Serialize calls
        /// show up in the second result.
        /// </summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(Payload());
        }
    }
}
