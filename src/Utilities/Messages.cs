using CommunityToolkit.Mvvm.Messaging.Messages;
using Selvaro.Model.API.NLP;

namespace Selvaro.Utilities;

/// <summary>
/// Sends extracted NLP fields so page model can update its fields bindings
/// </summary>
/// <param name="extraction">Extraction response with received fields</param>
public class SendExtractionMessage(ExtractFieldsResponse extraction) : ValueChangedMessage<ExtractFieldsResponse>(extraction);

/// <summary>
/// Shows/hides task progress bar
/// </summary>
/// <param name="isVisible">Progress bar visibility</param>
public class ShowProgressBarMessage(bool isVisible) : ValueChangedMessage<bool>(isVisible);

/// <summary>
/// Sets new text to the first time login label
/// </summary>
public class UpdateFirstTimeLabelMessage(string message) : ValueChangedMessage<string>(message);

/// <summary>
/// Updates availability of the NLP extraction 
/// </summary>
public class UpdateNLPAvailabilityMessage(bool status) : ValueChangedMessage<bool>(status);

/// <summary>
/// Updates visibility of the NLP extraction 
/// </summary>
public class UpdateNLPVisibilityMessage(bool status) : ValueChangedMessage<bool>(status);

/// <summary>
/// Message to switch tab by index
/// </summary>
public class SwitchToTabMessage(int index) : ValueChangedMessage<int>(index);

/// <summary>
/// Sent after attempting to change the language
/// </summary>
/// <param name="status">True if language was changed</param>
public class ChangeLanguageMessage(bool status) : ValueChangedMessage<bool>(status);
