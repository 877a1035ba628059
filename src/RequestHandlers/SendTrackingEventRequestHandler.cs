/*
 * Declares a handler that saves TrackingEvent records with the generic save handler's behaviour
 * unchanged.
 */
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.RequestHandlers.Generic;
using FENREVIA.Framework.Backend.Models;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class SendTrackingEventRequestHandler : GenericSaveRequestHandler<TrackingEvent>
{

}
