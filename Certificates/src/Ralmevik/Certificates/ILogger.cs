/*
 * Logging abstraction used by the certificate classes: message templates with zero, one or two
 * property values at the debug, information and warning levels, plus error entries that can carry
 * an exception and up to one value.
 */
using System;

namespace Ralmevik.Certificates {
  public interface ILogger {
    void Debug(string messageTemplate);
    void Debug<T>(string messageTemplate, T PropertyValue);
    void Debug<T0,T1>(string messageTemplate, T0 PropertyValue0, T1 PropertyValue1);

    void Information(string messageTemplate);
    void Information<T>(string messageTemplate, T PropertyValue);
    void Information<T0, T1>(string messageTemplate, T0 PropertyValue0, T1 PropertyValue1);

    void Warning(string messageTemplate);
    void Warning<T>(string messageTemplate, T PropertyValue);
    void Warning<T0, T1>(string messageTemplate, T0 PropertyValue0, T1 PropertyValue1);

    void Error(string messageTemplate);
    void Error(Exception exception, string messageTemplate);
    void Error<T>(Exception exception, string messageTemplate, T PropertyValue);
  }
}
