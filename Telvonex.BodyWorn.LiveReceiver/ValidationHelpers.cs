/*
 * Shared checks that return an error message when a value breaks a rule and null when it passes,
 * so callers can collect the messages. Each message names the checked value through
 * CallerArgumentExpression, which captures the caller's argument text; only the part after the
 * last dot is kept. For example, an argument written as settings.Timeout is reported as Timeout.
 */
using System.Runtime.CompilerServices;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal static class ValidationHelpers
    {
        public static string? ValidateNonEmptyString(
            string? stringToValidate,
            [CallerArgumentExpression(nameof(stringToValidate))] string nameOfProperty = "")
        {
            if (string.IsNullOrEmpty(stringToValidate))
            {
                // Example: a null or empty config.ServerName yields "Expected ServerName to be
                // non-empty."; a whitespace-only string passes because only null and empty are
                // rejected.
                return $"Expected {nameOfProperty.Split('.').LastOrDefault()} to be non-empty.";
            }

            return null;
        }
        
        public static string? ValidatePortNumber(
            int portNumber,
            [CallerArgumentExpression(nameof(portNumber))] string nameOfProperty = "")
        {
            // Accepts 1 through 65535 inclusive; 0, -1 and 65536 all fail.
            if (portNumber is <= 0 or > 65535)
            {
                return $"Expected port number {nameOfProperty.Split('.').LastOrDefault()} to not have the invalid value {portNumber}.";
            }

            return null;
        }

        public static string? ValidateNonEmptyGuid(
            Guid guidValue,
            [CallerArgumentExpression(nameof(guidValue))] string nameOfProperty = "")
        {
            // Only Guid.Empty fails; any other value passes.
            if (guidValue == Guid.Empty)
            {
                return $"Expected GUID value {nameOfProperty.Split('.').LastOrDefault()} to not be the empty value.";
            }

            return null;
        }

        public static string? ValidatePositiveTimeSpan(
            TimeSpan timeSpanValue,
            [CallerArgumentExpression(nameof(timeSpanValue))] string nameOfProperty = "")
        {
            // Zero fails as well as negative durations; one tick passes.
            if (timeSpanValue <= TimeSpan.Zero)
            {
                return $"Expected timespan value {nameOfProperty.Split('.').LastOrDefault()} to be strictly positive.";
            }

            return null;
        }

        public static string? ValidateNonNegativeNumber(
            int number,
            [CallerArgumentExpression(nameof(number))] string nameOfProperty = "")
        {
            // Zero passes; only values below zero fail.
            if (number < 0)
            {
                return $"Expected integer value {nameOfProperty.Split('.').LastOrDefault()} to be zero or positive.";
            }

            return null;
        }

        public static string? ValidateLeftIsLessThanRight<T>(
            T leftValue,
            T rightValue,
            [CallerArgumentExpression(nameof(leftValue))] string nameOfLeftProperty = "",
            [CallerArgumentExpression(nameof(rightValue))] string nameOfRightProperty = "") where T : IComparable<T>
        {
            // Equal values fail because a CompareTo result of 0 does not count as less: 5 against
            // 5 fails, while 4 against 5 passes.
            if (leftValue.CompareTo(rightValue) >= 0)
            {
                return $"Expected {nameOfLeftProperty.Split('.').LastOrDefault()} to be less than {nameOfRightProperty.Split('.').LastOrDefault()}.";
            }

            return null;
        }
    }
}
