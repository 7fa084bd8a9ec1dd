/*
 * Demo API that creates and lists users, with the create action given a log name and description
 * through LogMetadata.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Oblalix.Net.Core;

namespace Oblalix.Cloud.Demo.Controllers;

[ApiController]
[Route("api/users")]
public class UsersController : ControllerBase
{
    [HttpPost]
    [LogMetadata(ActionName = "Create user", ActionDescription = "Creates a user account")]
    public object Create(CreateUserInput input)
    {
        if (string.IsNullOrEmpty(input.Name))
        {
            throw new ArgumentException("The name is empty.");
        }

        // Only the name is returned, so the password is never echoed back.
        return new { input.Name };
    }

    [HttpGet]
    public string[] List()
    {
        return new[] { "alice", "bob" };
    }
}

public class CreateUserInput
{
    public string Name { get; set; }

    public string Password { get; set; }
}
