/*
 * Carries validation messages and error codes; a result is valid exactly when it has no messages.
 * Instances come from the static factories, and combining two results with Add yields a new
 * object, so the shared Success instance is never changed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Fennetia.Container.Core
{
    public class ValidationResult
    {
        public static readonly ValidationResult Success = new ValidationResult();

        private readonly List<string> _validationMessages = new List<string>();
        private readonly List<int> _errorCodes = new List<int>();

        private ValidationResult() { }

        private ValidationResult(string message, int errorCode)
        {
            Add(message);
            Add(errorCode);
        }

        private ValidationResult(IEnumerable<string> messages, IEnumerable<int> errorCodes)
        {
            _validationMessages = messages.ToList();
            _errorCodes = errorCodes.ToList();
        }

        /// <summary>
        /// Error codes play no part here; only messages decide validity.
        /// </summary>
        public bool IsValid => !ValidationMessages.Any();

        public IEnumerable<string> ValidationMessages => _validationMessages;

        public IEnumerable<int> ErrorCodes => _errorCodes;

        /// <summary>
        /// This overload records the message without any error code.
        /// </summary>
        public static ValidationResult Failure(string message)
        {
            var result = new ValidationResult();
            result.Add(message);
            return result;
        }

        public static ValidationResult Failure(string message, int errorCode)
        {
            return new ValidationResult(message, errorCode);
        }

        /// <summary>
        /// The input is enumerated once into a list; an empty one returns the shared Success rather
        /// than a new object.
        /// </summary>
        public static ValidationResult FromMessages(IEnumerable<string> messages)
        {
            var messageList = messages.ToList();
            if (!messageList.Any())
            {
                return Success;
            }
            var result = new ValidationResult();
            result.Add(messageList);
            return result;
        }

        private void Add(int errorCode)
        {
            _errorCodes.Add(errorCode);
        }

        private void Add(string message)
        {
            _validationMessages.Add(message);
        }

        private void Add(IEnumerable<string> message)
        {
            _validationMessages.AddRange(message);
        }

        public ValidationResult Add(ValidationResult otherResult)
        {
            // Adding a result to itself returns it unchanged instead of doubling its messages;
            // otherwise messages and codes are concatenated, this one's first.
            if (this == otherResult)
            {
                return this;
            }
            return new ValidationResult(_validationMessages.Concat(otherResult._validationMessages), _errorCodes.Concat(otherResult.ErrorCodes));
        }
    }
}
