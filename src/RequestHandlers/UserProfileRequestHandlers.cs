/*
 * Declares the admin-only delete, get, get-all, save and SQL handlers for UserProfile, each taking
 * its behavior unchanged from a generic base class.
 */
using Microsoft.EntityFrameworkCore;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Generic;

namespace FENREVIA.Framework.Backend.RequestHandlers;

[AdminNeeded]
public class DeleteUserProfileRequestHandler : GenericDeleteRequestHandler<UserProfile> { }

[AdminNeeded]
public class GetUserProfileRequestHandler : GenericGetRequestHandler<UserProfile> { }

[AdminNeeded]
public class GetAllUserProfilesRequestHandler : GenericGetAllRequestHandler<UserProfile> { }

[AdminNeeded]
public class SaveUserProfileRequestHandler : GenericSaveRequestHandler<UserProfile> { }

[AdminNeeded]
public class GetUserProfilesSqlRequestHandler : SqlRequestHandler<UserProfile> { }
