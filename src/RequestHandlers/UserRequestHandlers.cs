/*
 * Declares the admin-only handlers for User: delete, get-all and SQL come from generic bases, get
 * overrides only how the user is loaded, and save is written out in full. The custom save copies
 * editable fields from the request onto a loaded or new user and replaces the stored password only
 * when a new one is sent.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Generic;
using FENREVIA.Framework.Backend.Services;

namespace FENREVIA.Framework.Backend.RequestHandlers;

[AdminNeeded]
public class DeleteUserRequestHandler : GenericDeleteRequestHandler<User> { }

[AdminNeeded]
public class GetUserRequestHandler : GenericGetRequestHandler<User>
{
    /// <summary>
    /// Adds the Profile navigation to the query so a single fetched user comes back with its
    /// profile; GetAllUsersRequestHandler keeps the default getter and adds no such Include.
    /// </summary>
    public override QueryableGetter<User> QueryableGetter => new((rhContext) => rhContext.Database.Users.Include(u => u.Profile));
}

[AdminNeeded]
public class GetAllUsersRequestHandler : GenericGetAllRequestHandler<User> { }

[AdminNeeded]
public class GetUsersSqlRequestHandler : SqlRequestHandler<User> { }

public class SaveUserRequestDTO
{
    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public User Data { get; set; }

    /// <summary>
    /// Defaults to empty, which the save handler treats as "keep the current password".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("password")]
    public string Password { get; set; } = "";
}

public class SaveUserResponseDTO
{
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public SaveUserStatus Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public User Data { get; set; }
}

[AdminNeeded]
public class SaveUserRequestHandler : WebSocketRequestHandler<SaveUserRequestDTO, SaveUserResponseDTO>
{
    public override async Task<SaveUserResponseDTO> HandleRequest(RequestHandlerContext rhContext, SaveUserRequestDTO requestDto)
    {
        //Entity to save
        User data = rhContext.Database.Users.GetOrNew(requestDto.Data.Id);

        //Update non sensitive data
        data.Name = requestDto.Data.Name;
        data.Username = requestDto.Data.Username;
        data.Email = requestDto.Data.Email;
        data.IsAdmin = requestDto.Data.IsAdmin;
        // The request's Profile object is assigned as a whole, so the user points at whatever
        // profile the client sent.
        data.Profile = requestDto.Data.Profile;
        data.Permissions = requestDto.Data.Permissions;
        data.LastLogin = requestDto.Data.LastLogin;

        //Update password if necessary
        if (!string.IsNullOrEmpty(requestDto.Password))
        {
            // Only the result of EncryptPassword is stored; the plain text from the request is
            // never assigned to the entity.
            data.Password = AuthService.EncryptPassword(requestDto.Password);
        }

        //Save the user
        rhContext.Database.Users.AddOrUpdate(data);

        //Save changes
        await rhContext.Database.SaveChangesAsync();

        //Return the response
        return new SaveUserResponseDTO
        {
            Status = SaveUserStatus.Success,
            Data = data
        };
    }
}
